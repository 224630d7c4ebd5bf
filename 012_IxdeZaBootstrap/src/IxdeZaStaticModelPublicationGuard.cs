/*
 * Guards a static-model publication against any outside change to the voxel world it writes into.
 * CaptureBaseline snapshots the resident chunk pool, the gather plan, the serialized asset
 * semantics, the prepared model references, the lighting hook attestation, per-chunk voxel and
 * transform state, and a hash of native lighting and revision progress. Validate,
 * ValidateAndCaptureFinal and RequireUnchangedProgress later compare live state with that baseline
 * and throw InvalidDataException on the first difference. The baseline's ProgressState is the one
 * value rewritten after capture, through RecordNativeProgress. Stage timings are stored on the
 * baseline through RecordCost.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using GameKit.Dependencies;
using UnityEngine;
using VoxelPlay;

namespace IxdeZa.Bootstrap {
    public static class IxdeZaStaticModelPublicationGuard {
        /// <summary>
        /// Instance fields of any visibility. Static fields are not matched, so every reflected
        /// lookup in this class reads per-object state.
        /// </summary>
        private const BindingFlags Members=BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic;
        /// <summary>
        /// Shared cap of 4096, applied to plan targets, to each chunk's placeholder map and to the
        /// scene-wide placeholder census.
        /// </summary>
        private const int MaxInstances=4096;
        /// <summary>
        /// The order of steps matters. The pool is snapshotted first, then the plan is
        /// re-preflighted and the assets are re-serialized, and then the pool is captured again and
        /// must match by reference, capacity, load index and chunk order. This shows that the
        /// slower checks did not load or unload chunks in between. Populated chunks become the
        /// scope handed to the hook attestation. The native world pivot must be exactly zero. The
        /// progress fingerprint is recorded only after the baseline is fully built.
        /// </summary>
        public static StaticModelPublicationBaseline CaptureBaseline(StaticModelReplayContext context,StaticModelGatherPlan plan){if(context==null)throw new ArgumentNullException(nameof(context));if(plan==null)throw new ArgumentNullException(nameof(plan));var timer=Stopwatch.StartNew();var initialPool=CaptureResidentPool(context.Environment);var poolMs=timer.ElapsedMilliseconds;timer.Restart();ValidatePlan(context,plan);var planMs=timer.ElapsedMilliseconds;timer.Restart();var semantics=CaptureSemantics(context);var assetMs=timer.ElapsedMilliseconds;timer.Restart();EnsureSameResidentPool(context.Environment,initialPool);var placeholders=new HashSet<VoxelPlay.VoxelChunk>(initialPool.OrderedChunks.Where(chunk=>chunk!=null&&chunk.isPopulated));IxdeZaEmissiveLightingCallbacks.Attestation callbacks;string callbackReason;if(!IxdeZaEmissiveLightingCallbacks.TryCaptureForStaticModelPublication(context.Environment,placeholders,true,out callbacks,out callbackReason))throw new InvalidDataException("Initial static-model hook attestation failed: "+callbackReason);var pivot=VoxelPlayEnvironment.worldPivot;if(pivot.x!=0d||pivot.y!=0d||pivot.z!=0d)throw new InvalidDataException("Static-model publication requires zero native world pivot.");var prepared=context.PreparedReferences.OrderBy(row=>row.Key,StringComparer.Ordinal).ToArray();var residentRows=CaptureResidentRows(initialPool,plan);var baseline=new StaticModelPublicationBaseline(context,plan,semantics.ModelJson,semantics.RenderJson,prepared,callbacks,placeholders,residentRows,initialPool.PoolReference,initialPool.Capacity,initialPool.LoadIndex,initialPool.OrderedChunks,pivot);RecordNativeProgress(baseline);baseline.RecordCost("baseline.pool",poolMs);baseline.RecordCost("baseline.plan",planMs);baseline.RecordCost("baseline.assets",assetMs);baseline.RecordCost("baseline.rest",timer.ElapsedMilliseconds);return baseline;}
        /// <summary>
        /// Recomputes the fingerprint and compares it with the last value stored by
        /// RecordNativeProgress, so any lighting, mesh-queue or revision movement since then
        /// throws.
        /// </summary>
        internal static void RequireUnchangedProgress(StaticModelPublicationBaseline baseline){if(CaptureProgress(baseline)!=baseline.ProgressState)throw new InvalidDataException("Native lighting/revision progress changed outside an attested publication slice.");}
        /// <summary>
        /// Overwrites the stored fingerprint. It is the only way the baseline accepts new native
        /// progress.
        /// </summary>
        internal static void RecordNativeProgress(StaticModelPublicationBaseline baseline){baseline.ProgressState=CaptureProgress(baseline);}
        /// <summary>
        /// Hashes one SHA-256 over every resident in baseline order. Each resident contributes its
        /// two geometry revision counters, read by reflection, then its render state, queue and
        /// rebuild flags, and the light and torchLight bytes of each voxel. The stream is reset per
        /// chunk so memory stays bounded. The _skipNextRender chunk set is then hashed as ordinally
        /// sorted coordinates, followed by the initialized flag and, when initialized, the JSON
        /// mesh inventory. The result is the dash-separated hex form of the digest.
        /// </summary>
        private static string CaptureProgress(StaticModelPublicationBaseline baseline){using(SHA256 hash=SHA256.Create())using(MemoryStream memory=new MemoryStream(65536))using(BinaryWriter writer=new BinaryWriter(memory)){var lights=new byte[8192];foreach(var resident in baseline.Residents){memory.SetLength(0);memory.Position=0;var chunk=resident.Chunk;if(chunk==null||chunk.voxels!=resident.Voxels)throw new InvalidDataException("Native progress chunk or voxel buffer changed.");writer.Write((uint)FindField(typeof(VoxelChunk),"geometryRevisionRequested")!.GetValue(chunk)!);writer.Write((uint)FindField(typeof(VoxelChunk),"geometryRevisionApplied")!.GetValue(chunk)!);writer.Write((byte)chunk.renderState);writer.Write(chunk.inqueue);writer.Write(chunk.needsMeshRebuild);writer.Write(chunk.needsLightmapRebuild);writer.Write(chunk.userEditPending);writer.Write(chunk.userEditAwaitingUpload);int at=0;foreach(var voxel in chunk.voxels){lights[at++]=voxel.light;lights[at++]=voxel.torchLight;}writer.Write(lights);writer.Flush();hash.TransformBlock(memory.GetBuffer(),0,checked((int)memory.Length),null,0);}memory.SetLength(0);memory.Position=0;var worked=(HashSet<VoxelChunk>)FindField(baseline.Callbacks.waterTarget.GetType(),"_skipNextRender")!.GetValue(baseline.Callbacks.waterTarget)!;foreach(var key in worked.Select(NativeCoordinate).OrderBy(value=>value,StringComparer.Ordinal))writer.Write(key);writer.Write(baseline.Context.Environment.initialized);if(baseline.Context.Environment.initialized){if(!IxdeZaNativeMeshObservation.TryCapture(baseline.Context.Environment,baseline.Scope,out var snapshot,out var meshReason))throw new InvalidDataException("Native progress inventory unavailable: "+meshReason);writer.Write(JsonUtility.ToJson(snapshot));}writer.Flush();hash.TransformBlock(memory.GetBuffer(),0,checked((int)memory.Length),null,0);hash.TransformFinalBlock(Array.Empty<byte>(),0,0);return BitConverter.ToString(hash.Hash!);}}

        /// <summary>
        /// Convenience overload that captures a fresh baseline and checks against it at once, so it
        /// only detects changes that happen within this call.
        /// </summary>
        public static void Validate(StaticModelReplayContext context,StaticModelGatherPlan plan,bool final){if(context==null)throw new ArgumentNullException(nameof(context));if(plan==null)throw new ArgumentNullException(nameof(plan));Validate(context,plan,CaptureBaseline(context,plan),final);}
        /// <summary>
        /// With final set, observations are captured and then discarded. This overload therefore
        /// only throws if capture fails, while ValidateAndCaptureFinal returns them.
        /// </summary>
        public static void Validate(StaticModelReplayContext context,StaticModelGatherPlan plan,StaticModelPublicationBaseline baseline,bool final){ValidateState(context,plan,baseline,final);if(final)IxdeZaStaticModelObservations.Capture(context,plan);}
        internal static StaticModelTargetObservation[] ValidateAndCaptureFinal(StaticModelReplayContext context,StaticModelGatherPlan plan,StaticModelPublicationBaseline baseline){ValidateState(context,plan,baseline,true);return IxdeZaStaticModelObservations.Capture(context,plan);}
        /// <summary>
        /// Runs the checks from cheapest identity tests to the scene-wide census, and times each
        /// stage under a "guard." cost key.
        /// </summary>
        private static void ValidateState(StaticModelReplayContext context,StaticModelGatherPlan plan,StaticModelPublicationBaseline baseline,bool final){
 // The baseline is tied to this exact context and plan instance, not to equal copies. A matching
 // read-set digest alone is not enough.
 if(context==null)throw new ArgumentNullException(nameof(context));if(plan==null)throw new ArgumentNullException(nameof(plan));if(baseline==null)throw new ArgumentNullException(nameof(baseline));if(!ReferenceEquals(context,baseline.Context)||!ReferenceEquals(plan,baseline.Plan)||!ReferenceEquals(context.Environment,baseline.Context.Environment)||plan.ReadSetDigest!=baseline.ReadSetDigest)throw new InvalidDataException("Static-model baseline does not belong to the active context and plan.");
 var timer=Stopwatch.StartNew();
 // The live pool must be the same array object with the same capacity, load index and chunk
 // references in the same slots.
 ValidateResidentPoolTopology(CaptureResidentPool(context.Environment),baseline);baseline.RecordCost("guard.pool",timer.ElapsedMilliseconds);timer.Restart();
 // The plan is re-preflighted on every validation, so any edit to the read set, placement or
 // footprint is caught here.
 ValidatePlan(context,plan);baseline.RecordCost("guard.plan",timer.ElapsedMilliseconds);timer.Restart();
 var semantics=CaptureSemantics(context);
 // Asset JSON is compared as whole strings, so any serialized difference counts as a change.
 if(semantics.ModelJson!=baseline.ModelJson||semantics.RenderJson!=baseline.RenderJson)throw new InvalidDataException("Static-model source asset semantics changed during publication.");baseline.RecordCost("guard.assets",timer.ElapsedMilliseconds);timer.Restart();ValidatePrepared(context,baseline);
 // The pivot must equal the baseline exactly and also still be zero. The hook check receives
 // final, so it can apply a final-only rule.
 var pivot=VoxelPlayEnvironment.worldPivot;if(!Same(pivot,baseline.WorldPivot)||pivot.x!=0d||pivot.y!=0d||pivot.z!=0d)throw new InvalidDataException("Static-model world pivot changed.");if(!IxdeZaEmissiveLightingCallbacks.IsSameForStaticModelPublication(context.Environment,baseline.Callbacks,baseline.Scope,final,out var reason))throw new InvalidDataException("Static-model publication hook guard failed: "+reason);baseline.RecordCost("guard.hooks",timer.ElapsedMilliseconds);timer.Restart();
 // Residents are checked before the census because the census reads placeholder maps from the
 // baseline's resident chunks.
 ValidateResidents(context.Environment,baseline);baseline.RecordCost("guard.residents",timer.ElapsedMilliseconds);timer.Restart();ValidateCensus(context,plan,baseline,final);baseline.RecordCost("guard.census",timer.ElapsedMilliseconds);
}
        /// <summary>
        /// Rejects incomplete expected inputs and more than 4096 targets. It then reruns Preflight
        /// and requires the same digest and count, and, for each position in order, the same id,
        /// bitwise position, rotation and scale, and the same ordered cell list compared as "x,y,z"
        /// strings.
        /// </summary>
        internal static void ValidatePlan(StaticModelReplayContext context,StaticModelGatherPlan plan){if(context.ExpectedInputs?.Model==null||context.ExpectedInputs.Render==null)throw new InvalidDataException("Static-model expected inputs are incomplete.");if(plan.OrderedTargets.Count>MaxInstances||plan.OrderedTargets.Count*27L>MaxInstances*27L)throw new InvalidDataException("Static-model target or sample bounds exceeded.");var live=IxdeZaStaticModelGather.Preflight(context);if(live.ReadSetDigest!=plan.ReadSetDigest||live.OrderedTargets.Count!=plan.OrderedTargets.Count)throw new InvalidDataException("Static-model read set changed after preflight.");for(int i=0;i<plan.OrderedTargets.Count;i++){var a=live.OrderedTargets[i];var b=plan.OrderedTargets[i];if(!a.Id.Equals(b.Id)||!a.PositionBits.SequenceEqual(b.PositionBits)||!a.RotationBits.SequenceEqual(b.RotationBits)||!a.ScaleBits.SequenceEqual(b.ScaleBits)||!a.OrderedCells.Select(Cell).SequenceEqual(b.OrderedCells.Select(Cell)))throw new InvalidDataException("Static-model target placement or sample footprint changed.");}}
        /// <summary>
        /// Captures the live assets and serializes them with the same wire writer used on the
        /// expected inputs, so the two sides compare like for like. A combined UTF-8 size above 32
        /// MiB is rejected.
        /// </summary>
        private static (string ModelJson,string RenderJson) CaptureSemantics(StaticModelReplayContext context){var captured=IxdeZaStaticModelAssets.Capture(context);var model=IxdeZaStaticModelWireWriter.ModelJson(captured.Model);var render=IxdeZaStaticModelWireWriter.RenderJson(captured.Render);if(model!=IxdeZaStaticModelWireWriter.ModelJson(context.ExpectedInputs.Model)||render!=IxdeZaStaticModelWireWriter.RenderJson(context.ExpectedInputs.Render))throw new InvalidDataException("Static-model asset capture differs from its immutable expected inputs.");var bytes=(long)Encoding.UTF8.GetByteCount(model)+Encoding.UTF8.GetByteCount(render);if(bytes>33554432L||bytes*2L>67108864L)throw new InvalidDataException("Static-model semantic snapshot exceeds shared budgets.");return(model,render);}
        /// <summary>
        /// After the same ordinal key sort, each prepared row must be the very object stored in the
        /// baseline. Its definition's model and prefab must both still point at that row's Model.
        /// </summary>
        private static void ValidatePrepared(StaticModelReplayContext context,StaticModelPublicationBaseline baseline){var actual=context.PreparedReferences.OrderBy(row=>row.Key,StringComparer.Ordinal).ToArray();if(actual.Length!=baseline.Prepared.Length)throw new InvalidDataException("Prepared reference inventory changed.");for(int i=0;i<actual.Length;i++){if(!ReferenceEquals(actual[i],baseline.Prepared[i])||!ReferenceEquals(actual[i].Definition.model,actual[i].Model)||!ReferenceEquals(actual[i].Definition.prefab,actual[i].Model))throw new InvalidDataException("Prepared model/prefab reference changed: "+actual[i].Key);}}
        /// <summary>
        /// Groups target voxel indices by chunk coordinate. Then, for each loaded pool slot, it
        /// records a row. Unpopulated chunks are keyed "pool:" plus their slot number, so
        /// NativeCoordinate is never run on them. Placeholders whose index is not a target in that
        /// chunk are kept as NonTargets. When an exact snapshot is allowed, full voxel bytes are
        /// stored; otherwise only a digest is kept. The two cases are exclusive per baseline.
        /// </summary>
        private static StaticModelPublicationBaseline.ResidentRow[] CaptureResidentRows(ResidentPoolSnapshot pool,StaticModelGatherPlan plan){var targetCells=new Dictionary<string,HashSet<int>>(StringComparer.Ordinal);foreach(var target in plan.OrderedTargets){var coordinate=Coord(target.Id.ChunkX,target.Id.ChunkY,target.Id.ChunkZ);if(!targetCells.TryGetValue(coordinate,out var values))targetCells.Add(coordinate,values=new HashSet<int>());values.Add(target.Id.VoxelIndex);}var rows=new List<StaticModelPublicationBaseline.ResidentRow>();var exact=IxdeZaStaticModelGather.CanCaptureExactVoxelSnapshot(pool.LoadIndex,false);for(int i=0;i<pool.LoadIndex;i++){var chunk=pool.OrderedChunks[i];if(chunk==null)continue;var coordinate=chunk.isPopulated?NativeCoordinate(chunk):"pool:"+i.ToString();targetCells.TryGetValue(coordinate,out var targets);var non=new Dictionary<int,VoxelPlaceholder>();if(chunk.placeholders!=null){if(chunk.placeholders.Count>MaxInstances)throw new InvalidDataException("Chunk placeholders exceed 4096 entries.");foreach(var pair in chunk.placeholders)if(targets==null||!targets.Contains(pair.Key))non.Add(pair.Key,pair.Value);}rows.Add(new StaticModelPublicationBaseline.ResidentRow{Chunk=chunk,Voxels=chunk.voxels,Coordinate=coordinate,NonLightDigest=exact?null:HashNonLight(chunk.voxels),NonLightBytes=exact?IxdeZaStaticModelGather.CaptureVoxelBytes(chunk.voxels,false):null,NativePosition=chunk.position,InitialPosition=chunk.transform.position,LocalRotation=chunk.transform.localRotation,LocalScale=chunk.transform.localScale,Parent=chunk.transform.parent,NonTargets=non,Targets=targets==null?new HashSet<int>():new HashSet<int>(targets),IsPopulated=chunk.isPopulated});}return rows.ToArray();}
        /// <summary>
        /// Each resident must keep its chunk, populated flag, coordinate, scope membership, voxel
        /// array object, non-light voxel content, native position, parent, rotation and scale. Its
        /// world position may differ from the captured one only when the chunk is populated and now
        /// sits exactly at its native position. Non-target placeholders must be the same objects.
        /// Any new index must be a target.
        /// </summary>
        private static void ValidateResidents(VoxelPlayEnvironment environment,StaticModelPublicationBaseline baseline){foreach(var expected in baseline.Residents){var chunk=expected.Chunk;if(chunk==null||chunk.isPopulated!=expected.IsPopulated||(expected.IsPopulated&&(!baseline.Scope.Contains(chunk)||NativeCoordinate(chunk)!=expected.Coordinate))||chunk.voxels!=expected.Voxels||(expected.NonLightBytes==null?HashNonLight(chunk.voxels)!=expected.NonLightDigest:!IxdeZaStaticModelGather.MatchesVoxelBytes(chunk.voxels,expected.NonLightBytes,false))||!Same(chunk.position,expected.NativePosition)||chunk.transform.parent!=expected.Parent||!Same(chunk.transform.localRotation,expected.LocalRotation)||!Same(chunk.transform.localScale,expected.LocalScale))throw new InvalidDataException("Static-model resident identity or immutable voxel topology changed.");var expectedPosition=(Vector3)chunk.position;if(!Same(chunk.transform.position,expected.InitialPosition)){if(!expected.IsPopulated||!Same(chunk.transform.position,expectedPosition))throw new InvalidDataException("Static-model chunk transform left the attested parked-to-centered transition.");}var current=ReadPlaceholderMap(chunk);foreach(var pair in expected.NonTargets)if(!current.TryGetValue(pair.Key,out var value)||!ReferenceEquals(value,pair.Value))throw new InvalidDataException("A non-target resident placeholder changed.");foreach(var index in current.Keys)if(!expected.NonTargets.ContainsKey(index)&&!expected.Targets.Contains(index))throw new InvalidDataException("A foreign resident placeholder appeared.");}}
        /// <summary>
        /// Counts every VoxelPlaceholder in the scene, inactive ones included. Each one must appear
        /// exactly once across the resident maps, under its own voxel index, owned by and parented
        /// to that chunk. Before final, a missing target placeholder or model instance is
        /// tolerated. At final both are required, and the instance must be active with exactly one
        /// part.
        /// </summary>
        private static void ValidateCensus(StaticModelReplayContext context,StaticModelGatherPlan plan,StaticModelPublicationBaseline baseline,bool final){var all=UnityEngine.Object.FindObjectsByType<VoxelPlaceholder>(FindObjectsInactive.Include);if(all.Length>MaxInstances)throw new InvalidDataException("Resident-wide model census exceeds 4096 instances.");var mapped=new HashSet<VoxelPlaceholder>();foreach(var row in baseline.Residents)foreach(var pair in ReadPlaceholderMap(row.Chunk)){if(pair.Value==null||pair.Value.voxelIndex!=pair.Key||pair.Value.chunk!=row.Chunk||pair.Value.transform.parent!=row.Chunk.transform||!mapped.Add(pair.Value))throw new InvalidDataException("Resident placeholder map contains missing, misindexed or multiply owned objects.");}if(mapped.Count!=all.Length||all.Any(placeholder=>!mapped.Contains(placeholder)))throw new InvalidDataException("Foreign or orphan placeholder exists outside the admitted resident maps.");foreach(var target in plan.OrderedTargets){var placeholder=FindPlaceholder(context.Environment,target);if(placeholder==null){if(final)throw new InvalidDataException("Final target placeholder/model is missing.");continue;}if(placeholder.dedicatedModel)throw new InvalidDataException("Target placeholder is dedicated or dynamic.");if(placeholder.modelInstance==null){if(final)throw new InvalidDataException("Final target model instance is missing.");continue;}var entry=context.PreparedReferences.SingleOrDefault(row=>row.Key==target.Id.StableKey);if(entry==null||!ReferenceEquals(placeholder.modelTemplate,entry.Model)||placeholder.modelInstance.transform.parent!=placeholder.transform||placeholder.modelInstance.transform.childCount!=0)throw new InvalidDataException("Target model ownership, parent or hierarchy changed.");if(final&&(!placeholder.modelInstance.activeInHierarchy||placeholder.parts==null||placeholder.parts.Length!=1))throw new InvalidDataException("Final target model is inactive or has an invalid part count.");}}
        /// <summary>
        /// Reads the live pool rather than a snapshot and picks the single populated chunk at the
        /// target's coordinate. SingleOrDefault throws if two chunks share it. Returns null when
        /// the chunk, its map or the index is absent.
        /// </summary>
        internal static VoxelPlaceholder FindPlaceholder(VoxelPlayEnvironment environment,StaticModelGatherTarget target){var chunk=ReadPool(environment,out _,out var loaded).Take(loaded).Where(value=>value!=null&&value.isPopulated&&NativeCoordinate(value)==Coord(target.Id.ChunkX,target.Id.ChunkY,target.Id.ChunkZ)).SingleOrDefault();if(chunk==null||chunk.placeholders==null)return null;foreach(var pair in chunk.placeholders)if(pair.Key==target.Id.VoxelIndex)return pair.Value;return null;}
        /// <summary>
        /// Returns null when no model has the key, and throws if several do.
        /// </summary>
        internal static StaticModelDefinition FindModel(StaticModelReplayContext context,string key)=>context.ExpectedInputs.Model.Models.SingleOrDefault(row=>row.Key==key);
        /// <summary>
        /// Matches the mesh dependency by asset identity and throws if the dependency, its payload
        /// or its mesh is missing.
        /// </summary>
        internal static StaticModelMeshContent FindSourceMesh(StaticModelReplayContext context,StaticModelDefinition model){var dependency=context.ExpectedInputs.Model.Dependencies.SingleOrDefault(item=>item.AssetIdentity==model.MeshIdentity);if(dependency?.Payload?.Mesh==null)throw new InvalidDataException("Expected source mesh dependency is missing.");return dependency.Payload.Mesh;}
        /// <summary>
        /// Copies a chunk's placeholders into a new dictionary after enforcing the 4096 cap, and
        /// rejects a repeated index.
        /// </summary>
        private static Dictionary<int,VoxelPlaceholder> ReadPlaceholderMap(VoxelChunk chunk){var result=new Dictionary<int,VoxelPlaceholder>();if(chunk.placeholders==null)return result;if(chunk.placeholders.Count>MaxInstances)throw new InvalidDataException("Chunk placeholder map exceeds 4096 entries.");foreach(var entry in chunk.placeholders){if(!result.TryAdd(entry.Key,entry.Value))throw new InvalidDataException("Duplicate chunk placeholder index.");}return result;}
        /// <summary>
        /// Lighter pool read than CaptureResidentPool. It accepts any array type, and entries that
        /// are not chunks become null instead of failing, so callers must filter nulls. Pools and
        /// load counts over 3000 are rejected.
        /// </summary>
        private static VoxelChunk[] ReadPool(VoxelPlayEnvironment environment,out object poolReference,out int loaded){var pool=FindField(environment.GetType(),"chunksPool");var load=FindField(environment.GetType(),"chunksPoolLoadIndex");if(!(pool?.GetValue(environment) is Array source)||load==null)throw new InvalidDataException("Native resident pool is unavailable.");loaded=Convert.ToInt32(load.GetValue(environment),CultureInfo.InvariantCulture);poolReference=source;if(source.Length>3000||loaded<0||loaded>source.Length||loaded>3000)throw new InvalidDataException("Resident pool exceeds 3000 chunks.");var chunks=new VoxelChunk[loaded];for(int i=0;i<loaded;i++)chunks[i]=source.GetValue(i) as VoxelChunk;return chunks;}
        /// <summary>
        /// Copies the loaded prefix and then re-reads both fields, so a pool swapped or resized
        /// during the copy is rejected. Inside the loaded range a null entry is an error, and two
        /// populated chunks may not share a coordinate.
        /// </summary>
        private static ResidentPoolSnapshot CaptureResidentPool(VoxelPlayEnvironment environment){var poolField=FindField(environment.GetType(),"chunksPool");var loadField=FindField(environment.GetType(),"chunksPoolLoadIndex");if(poolField==null||loadField==null||!(poolField.GetValue(environment) is VoxelChunk[] pool))throw new InvalidDataException("Native resident pool is unavailable.");var load=Convert.ToInt32(loadField.GetValue(environment),CultureInfo.InvariantCulture);if(pool.Length>3000||load<0||load>pool.Length||load>3000)throw new InvalidDataException("Resident pool exceeds 3000 chunks.");var ordered=new VoxelChunk[load];Array.Copy(pool,ordered,load);if(!ReferenceEquals(pool,poolField.GetValue(environment))||load!=Convert.ToInt32(loadField.GetValue(environment),CultureInfo.InvariantCulture))throw new InvalidDataException("Native resident pool changed while its bounded snapshot was captured.");var populated=new HashSet<string>(StringComparer.Ordinal);for(int i=0;i<ordered.Length;i++){var chunk=ordered[i];if(chunk==null)throw new InvalidDataException("Native resident pool contains a null or destroyed chunk inside its loaded range.");if(chunk.isPopulated&&!populated.Add(NativeCoordinate(chunk)))throw new InvalidDataException("Native resident pool contains duplicate chunk coordinates.");}return new ResidentPoolSnapshot{PoolReference=pool,Capacity=pool.Length,LoadIndex=load,OrderedChunks=ordered};}
        /// <summary>
        /// Used only during baseline capture, to prove the pool did not move while the plan and
        /// assets were checked.
        /// </summary>
        private static void EnsureSameResidentPool(VoxelPlayEnvironment environment,ResidentPoolSnapshot expected){var current=CaptureResidentPool(environment);if(!ReferenceEquals(current.PoolReference,expected.PoolReference)||current.Capacity!=expected.Capacity||current.LoadIndex!=expected.LoadIndex||!SameResidentReferences(current.OrderedChunks,expected.OrderedChunks))throw new InvalidDataException("Static-model resident pool topology changed during baseline capture.");}
        private static void ValidateResidentPoolTopology(ResidentPoolSnapshot current,StaticModelPublicationBaseline baseline){if(!ReferenceEquals(current.PoolReference,baseline.PoolReference)||current.Capacity!=baseline.PoolCapacity||current.LoadIndex!=baseline.PoolLoadIndex||!SameResidentReferences(current.OrderedChunks,baseline.OrderedPoolChunks))throw new InvalidDataException("Static-model resident pool topology changed.");}
        /// <summary>
        /// Order-sensitive reference comparison: the same chunks in swapped slots count as
        /// different.
        /// </summary>
        private static bool SameResidentReferences(VoxelChunk[] left,VoxelChunk[] right){if(left.Length!=right.Length)return false;for(int i=0;i<left.Length;i++)if(!ReferenceEquals(left[i],right[i]))return false;return true;}
        /// <summary>
        /// The false argument is the same flag passed to the byte snapshot calls, so digest and
        /// byte comparisons cover the same voxel content.
        /// </summary>
        private static string HashNonLight(Voxel[] voxels)=>IxdeZaStaticModelGather.HashVoxelBuffer(voxels,false);
        /// <summary>
        /// A chunk's native position must be its centre on a 16-unit grid. For example, (24, 8, -8)
        /// gives floor values 1, 0 and -1, each centre check holds (1*16+8=24, 0*16+8=8,
        /// -1*16+8=-8), and the key is "1,0,-1". Any off-centre position throws.
        /// </summary>
        private static string NativeCoordinate(VoxelChunk chunk) {Vector3d position=chunk.position;int x=checked((int)Math.Floor(position.x/16d)),y=checked((int)Math.Floor(position.y/16d)),z=checked((int)Math.Floor(position.z/16d));if(position.x!=x*16+8||position.y!=y*16+8||position.z!=z*16+8)throw new InvalidDataException("Resident chunk native position is noncanonical.");return Coord(x,y,z);} 
        /// <summary>
        /// Culture-invariant "x,y,z" key shared by target ids and resident chunks, so both sides of
        /// a lookup match.
        /// </summary>
        private static string Coord(int x,int y,int z)=>x.ToString(CultureInfo.InvariantCulture)+","+y.ToString(CultureInfo.InvariantCulture)+","+z.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// Used only to compare two cell lists with each other, so both sides are formatted the
        /// same way.
        /// </summary>
        private static string Cell(StaticModelGatherCell c)=>c.X+","+c.Y+","+c.Z;
        /// <summary>
        /// Exact component equality with no tolerance. With IEEE comparison, 0 equals -0 and NaN
        /// never equals itself.
        /// </summary>
        private static bool Same(Vector3 a,Vector3 b)=>a.x==b.x&&a.y==b.y&&a.z==b.z;
        private static bool Same(Quaternion a,Quaternion b)=>a.x==b.x&&a.y==b.y&&a.z==b.z&&a.w==b.w;
        private static bool Same(Vector3d a,Vector3d b)=>a.x==b.x&&a.y==b.y&&a.z==b.z;
        /// <summary>
        /// Walks up the base types because DeclaredOnly combined with NonPublic would otherwise
        /// miss private fields declared on a parent class. Returns null when no type in the chain
        /// declares the field.
        /// </summary>
        private static FieldInfo FindField(Type type,string name){for(var current=type;current!=null;current=current.BaseType){var field=current.GetField(name,BindingFlags.DeclaredOnly|Members);if(field!=null)return field;}return null;}
        /// <summary>
        /// Pool array, capacity and load count as captured together, plus the ordered chunk prefix
        /// that identity checks compare against.
        /// </summary>
        private sealed class ResidentPoolSnapshot{internal object PoolReference;internal int Capacity;internal int LoadIndex;internal VoxelChunk[] OrderedChunks;}
    }
}
