/*
 * Drives the player's native grounded controller along a stored route of feet cells by queuing
 * synthetic keyboard state, then writes a JSON report and requests exit code 0 or 1. Start wraps
 * Run so that any thrown exception becomes the report's failure text. In Run, create saves a new
 * world and route, expand grows a completed route into a two-pass tour of a finite world, record
 * replays while writing support materials and detours back to the route, and replay demands exact
 * matches. Planners search terrain columns by generator height, density and reflected road
 * heights, while readiness checks and diagnostics read native chunk state and colliders.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Persistence;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Disposable Player-provider accessibility fixture. It uses no editor/autoplay
    /// path and no teleportation: fixed verified routes are traversed by physical
    /// input, while collider/support states must match native component state.
    /// Keep userland/core collision, correction, and terrain generation intact.
    /// </summary>
    public sealed partial class IxdeZaTerrainTravelProbe : MonoBehaviour
    {
        /// <summary>
        /// Argument uses this prefix, so changing it changes every accepted command-line switch.
        /// </summary>
        private const string Prefix = "--ixdeza-terrain-travel-";
        /// <summary>
        /// A single report instance that Start serializes at the end. The lifecycle tracker and the
        /// diagnostic captures append to it throughout Run.
        /// </summary>
        private readonly Report _report = new Report();

        // Read-only native reflection handles for fixture diagnostics.
        private static readonly FieldInfo NativeCacheField=typeof(VoxelPlayEnvironment).GetField("cachedChunks",BindingFlags.Instance|BindingFlags.NonPublic);
        /// <summary>
        /// Both handles are looked up by name on private engine members. If either resolves to
        /// null, NativeKnownEmpty returns false.
        /// </summary>
        private static readonly MethodInfo NativeChunkHash=typeof(VoxelPlayEnvironment).GetMethod("GetChunkHash",BindingFlags.Static|BindingFlags.NonPublic);
        /// <summary>
        /// One sampled cell around a target the player failed to reach. When the engine lookup
        /// fails, only cell and knownEmpty are filled and definition stays null.
        /// </summary>
        [Serializable] private sealed class BlockedVoxel{public Vector3Int cell;public bool populated;public bool colliderReady;public bool solidPolicy;public bool knownEmpty;public int diagnosticTypeIndex;public string definition;}
        /// <summary>
        /// A collider overlapping the standing capsule at the unreached target, with its
        /// world-space bounds.
        /// </summary>
        [Serializable] private sealed class BlockedCollider{public string name;public string type;public Vector3 center;public Vector3 size;}
        /// <summary>
        /// One capsule-cast hit, recorded while sweeping the controller's capsule horizontally from
        /// one cell toward the next.
        /// </summary>
        [Serializable] private sealed class BlockedEntry{public Vector3Int from;public Vector3Int to;public float radius;public float height;public float distance;public Vector3 point;public Vector3 normal;public string colliderName;public string colliderType;}
        [Serializable] private sealed class DetourReport
        {
            /// <summary>
            /// start is the last cell before the blocked one, and rejoin is the later route cell
            /// where the replacement path ends.
            /// </summary>
            public Vector3Int blocked; public Vector3Int start; public Vector3Int rejoin;
            /// <summary>
            /// replacedCells counts the original outbound rows from the blocked cell through the
            /// rejoin cell inclusive. visited counts search dequeues.
            /// </summary>
            public Vector3Int[] path; public int replacedCells; public int visited;
        }

        [Serializable] private sealed class LifecycleReport
        {
            /// <summary>
            /// Engine settings copied once by the tracker's constructor.
            /// </summary>
            public bool unloadFarChunks;
            public int maxChunks;
            /// <summary>
            /// initialChunksUsed is fixed at construction. finalChunksUsed and peakChunksUsed
            /// change on every Observe, and samples counts those calls.
            /// </summary>
            public int initialChunksUsed;
            public int finalChunksUsed;
            public int peakChunksUsed;
            public int samples;
            /// <summary>
            /// One record per distinct original position passed to Track.
            /// </summary>
            public List<SupportLifecycle> supports=new List<SupportLifecycle>();
        }

        [Serializable] private sealed class SupportLifecycle
        {
            public int poolIndex;
            /// <summary>
            /// The chunk's position when first tracked. A later difference from it is read as pool
            /// recycling.
            /// </summary>
            public Vector3 originalPosition;
            public bool modified,persisted,pinned;
            /// <summary>
            /// These flags only ever turn on. readableAtEnd is the exception and holds the result
            /// of the latest Observe.
            /// </summary>
            public bool inactiveObserved,unavailableObserved,recycledObserved,readableAtEnd,destroyedObserved;
            /// <summary>
            /// Stamped once, at the first sample where the chunk had moved.
            /// </summary>
            public int chunksUsedAtRecycle;
            public float firstSeenSeconds,recycledSeconds;
        }

        // Native support object identity is authoritative; null means the runtime
        // already destroyed it.
        private sealed class LifecycleTracker
        {
            private readonly VoxelPlayEnvironment _env;
            private readonly LifecycleReport _report;
            /// <summary>
            /// Pairs each live chunk object with its record. Re-reading the object later shows
            /// whether the pool moved it.
            /// </summary>
            private readonly List<KeyValuePair<VoxelChunk,SupportLifecycle>> _tracked=new List<KeyValuePair<VoxelChunk,SupportLifecycle>>();
            public LifecycleTracker(VoxelPlayEnvironment env,Report report)
            {
                _env=env;
                // Writes straight into report.lifecycle, so results reach the serialized report
                // without a copy step.
                _report=report.lifecycle;
                _report.unloadFarChunks=env.unloadFarChunks;
                _report.maxChunks=env.maxChunks;
                _report.initialChunksUsed=env.chunksUsed;
                _report.peakChunksUsed=env.chunksUsed;
            }
            public void Track(VoxelChunk chunk)
            {
                // Unpopulated chunks are ignored, so only supports that held content are followed.
                if(!chunk.isPopulated)return;
                // Duplicates are detected by original position alone. A pooled chunk object seen
                // again at a new position becomes a second record.
                foreach(var pair in _tracked)if(pair.Value.originalPosition==(Vector3)chunk.position)return;
                // modified, persisted and pinned are snapshotted here and never refreshed.
                var support=new SupportLifecycle{poolIndex=chunk.poolIndex,originalPosition=(Vector3)chunk.position,modified=chunk.modified,persisted=chunk.persisted,pinned=chunk.cannotBeReused,firstSeenSeconds=Time.realtimeSinceStartup};
                _tracked.Add(new KeyValuePair<VoxelChunk,SupportLifecycle>(chunk,support));_report.supports.Add(support);
            }
            public void Observe()
            {
                // Chunk usage is sampled once per call. Run calls this every travel frame and once
                // per row.
                _report.samples++;_report.finalChunksUsed=_env.chunksUsed;_report.peakChunksUsed=Mathf.Max(_report.peakChunksUsed,_env.chunksUsed);
                foreach(var pair in _tracked)
                {
                    var chunk=pair.Key;var record=pair.Value;
                    // Unity's overloaded equality makes a destroyed chunk compare equal to null.
                    bool destroyed=chunk==null;
                    if(destroyed)record.destroyedObserved=true;
                    bool moved=!destroyed&&(Vector3)chunk.position!=record.originalPosition;
                    // A live chunk at a different position has been reused. Only the first such
                    // sample stamps the time and the chunks in use.
                    if(moved&&!record.recycledObserved){record.recycledObserved=true;record.recycledSeconds=Time.realtimeSinceStartup;record.chunksUsedAtRecycle=_env.chunksUsed;}
                    // Inactivity is counted only while the chunk still stands at its original
                    // position.
                    if(!destroyed&&!moved&&!chunk.gameObject.activeInHierarchy)record.inactiveObserved=true;
                    // Looks the original position up again through the engine. Readability
                    // therefore reflects whatever chunk now serves that position, not the tracked
                    // object.
                    record.readableAtEnd=_env.GetVoxelIndex(record.originalPosition,out var current,out _,false)&&current!=null&&current.isPopulated&&current.gameObject.activeInHierarchy;
                    if(!record.readableAtEnd)record.unavailableObserved=true;
                }
            }
        }
        [Serializable] private sealed class Row
        {
            public int leg; public int step; public Vector3Int target; public Vector3 position;
            public bool rising;
            /// <summary>
            /// reached is set only when horizontal and vertical error are both under 0.25 while
            /// grounded.
            /// </summary>
            public bool reached; public bool grounded;
            /// <summary>
            /// initialPopulationKnown is false when the target was missing from the pre-travel
            /// scan, and initiallyPopulated is then false too.
            /// </summary>
            public bool initialPopulationKnown;
            public bool initiallyPopulated; public bool supportPopulated;
            public bool supportRendered; public bool supportCollider;
            /// <summary>
            /// jumpPresses counts synthetic space presses, at most three per row. jumpDownObserved
            /// counts frames in which the engine's input reported the jump button going down.
            /// </summary>
            public bool airborneObserved; public int jumpPresses; public int jumpDownObserved;
            /// <summary>
            /// horizontalError is the distance from the column centre. verticalError is the gap
            /// between the capsule bottom and the target cell's floor.
            /// </summary>
            public float horizontalError; public float verticalError;
            /// <summary>
            /// Name of the voxel definition under the target, or "empty" when the definition is
            /// null.
            /// </summary>
            public string supportVoxel;
        }

        [Serializable] private sealed class Route
        {
            /// <summary>
            /// completed is set after a fully recorded pass and is required for replay. Every
            /// non-create phase requires unpopulatedExtension to be true.
            /// </summary>
            public bool completed; public bool unpopulatedExtension; public bool poolTour;
            /// <summary>
            /// These identity values are checked against the save's provenance and the loaded
            /// environment before travel.
            /// </summary>
            public int seed; public string worldId; public string actorId;
            public string templateKey; public string templateSourceHash; public string configHash;
            /// <summary>
            /// Leg 0 rows are the outbound pass, and leg 1 rows are the same cells reversed.
            /// </summary>
            public ExpectedRow[] observations;
        }

        [Serializable] private sealed class ExpectedRow
        {
            /// <summary>
            /// target is the feet cell. downhillAim is a horizontal nudge of length 0.15 in the
            /// step direction on descending rows, and zero otherwise.
            /// </summary>
            public int leg; public int step; public Vector3Int target; public Vector2 downhillAim;
            /// <summary>
            /// Marks rows whose target is higher than the previous row's; only these rows get jump
            /// presses.
            /// </summary>
            public bool rising;
            /// <summary>
            /// Filled while recording. In replay the observed material must equal it.
            /// </summary>
            public string supportVoxel;
        }

        [Serializable] private sealed class Report
        {
            /// <summary>
            /// player is true outside the editor. success is set only after every check in Run
            /// passes.
            /// </summary>
            public bool success; public bool player; public bool environmentEnabled;
            /// <summary>
            /// Number of distinct route targets whose support chunk was not populated before travel
            /// began.
            /// </summary>
            public int processId; public int seed; public int initiallyMissingSupports;
            public int savedChunkSnapshots;
            /// <summary>
            /// Save generation at load and after the post-travel save. The second must be exactly
            /// one higher.
            /// </summary>
            public ulong loadedGeneration; public ulong savedGeneration;
            public Vector3 initialPosition; public string failure; public string unity;
            public string worldId; public string actorId; public string templateSourceHash; public string configHash;
            public string distanceAnchor;
            public string phase;
            public List<Row> observations=new List<Row>();
            public LifecycleReport lifecycle=new LifecycleReport();
            public List<BlockedVoxel> blockedVoxels=new List<BlockedVoxel>();
            public List<BlockedCollider> blockedColliders=new List<BlockedCollider>();
            public List<BlockedEntry> blockedEntries=new List<BlockedEntry>();
            public List<DetourReport> detours=new List<DetourReport>();
        }

        // Native capsule diagnostic for fixture failures; no userland drop/sweep changes.
        private void CaptureBlockedEntry(CharacterController character,Vector3Int from,Vector3Int to)
        {
            // Starts at the centre of the from cell, 0.05 above the higher of the two feet levels,
            // so the capsule bottom clears the floor it rests on.
            Vector3 start=new Vector3(from.x+.5f,Math.Max(from.y,to.y)+.05f,from.z+.5f);
            Vector3 delta=new Vector3(to.x-from.x,0f,to.z-from.z);
            // A step within the same column has no horizontal sweep, so nothing is recorded.
            if(delta.sqrMagnitude<.000001f)return;
            // Sphere centres sit radius and height-minus-radius above start, matching a controller
            // whose bottom rests at start. Mask -1 tests every layer, and triggers are ignored.
            foreach(var hit in Physics.CapsuleCastAll(start+Vector3.up*character.radius,start+Vector3.up*(character.height-character.radius),character.radius,delta.normalized,delta.magnitude,-1,QueryTriggerInteraction.Ignore))
            {
                // The cast also returns the player's own controller, which is skipped.
                if(hit.collider==character)continue;
                _report.blockedEntries.Add(new BlockedEntry{from=from,to=to,radius=character.radius,height=character.height,distance=hit.distance,point=hit.point,normal=hit.normal,colliderName=hit.collider.name,colliderType=hit.collider.GetType().Name});
            }
        }

        // Fixture-only native read of three feet layers plus the exact target
        // support. No terrain creation, correction, environment toggling, or
        // userland movement/collision/generation change.
        private void CaptureBlockedCell(VoxelPlayEnvironment env,CharacterController character,Row row)
        {
            var points=new List<Vector3Int>();
            // Samples a 3 by 3 block of columns at four heights, from one below the feet to two
            // above, giving 36 cells.
            for(int x=-1;x<=1;x++)for(int z=-1;z<=1;z++)for(int y=-1;y<=2;y++)points.Add(row.target+new Vector3Int(x,y,z));
            foreach(var point in points)
            {
                var blocked=new BlockedVoxel{cell=point};
                // Known-empty comes from the engine cache whether or not the chunk lookup below
                // succeeds.
                blocked.knownEmpty=NativeKnownEmpty(env,point+Vector3.one*.5f);
                if(env.GetVoxelIndex(point+Vector3.one*.5f,out var chunk,out var index,false)&&chunk!=null)
                {
                    blocked.populated=chunk.isPopulated;blocked.colliderReady=chunk.hasColliderMesh;
                    blocked.diagnosticTypeIndex=chunk.voxels[index].typeIndex;
                    var definition=env.GetVoxelDefinition(blocked.diagnosticTypeIndex);
                    // Type indices of 2 and below never count as solid here, the same rule
                    // CapsuleClear applies.
                    blocked.definition=definition==null?"empty":definition.name;blocked.solidPolicy=blocked.diagnosticTypeIndex>2&&definition!=null&&definition.isSolid;
                }
                _report.blockedVoxels.Add(blocked);
            }
            // Unlike CapsuleClear, this capsule rests exactly on the target floor with no 0.05
            // lift.
            var center=(Vector3)row.target+new Vector3(.5f,0f,.5f);
            foreach(var collider in Physics.OverlapCapsule(center+Vector3.up*character.radius,center+Vector3.up*(character.height-character.radius),character.radius,-1,QueryTriggerInteraction.Ignore))
            {
                if(collider==character)continue;
                _report.blockedColliders.Add(new BlockedCollider{name=collider.name,type=collider.GetType().Name,center=collider.bounds.center,size=collider.bounds.size});
            }
        }

        private static bool NativeKnownEmpty(VoxelPlayEnvironment env,Vector3 sample)
        {
            // A failed reflection or a cache of another type yields false, which callers read as
            // not known empty.
            if(NativeCacheField==null||NativeChunkHash==null||!(NativeCacheField.GetValue(env) is Dictionary<long,CachedChunk> cache))return false;
            // Chunk edge length used for the hash. For example, sample x = -0.5 gives chunk x =
            // -1, and x = 31.5 gives 1.
            int size=16;
            long hash=(long)NativeChunkHash.Invoke(null,new object[]{Mathf.FloorToInt(sample.x/size),Mathf.FloorToInt(sample.y/size),Mathf.FloorToInt(sample.z/size)});
            // True only when the cache holds an entry for that chunk whose chunk object is null.
            return cache.TryGetValue(hash,out var cached)&&cached!=null&&cached.chunk==null;
        }

        /// <summary>
        /// When a native collider rejects an already-populated authored route
        /// cell, replace the blocked stretch with a bounded traversable path of
        /// native-ready cells up to a later rejoin cell, rebuilding both passes.
        /// </summary>
        private bool TryNativeDetour(VoxelPlayEnvironment env,CharacterController character,Route route,int index)
        {
            ExpectedRow expected=route.observations[index];
            // Detours apply only to outbound rows after the first, because the previous outbound
            // cell is the search start.
            if(expected.leg!=0||index==0)return false;
            Vector3Int previousExact=route.observations[index-1].target;
            // Returns false when the target's support is not ready yet, leaving the row to the
            // normal travel check. It also returns false when the target is both standable and
            // enterable. Only a ready but obstructed cell is detoured.
            if(!NativeSupportReady(env,expected.target)||(CapsuleClear(env,character,expected.target)&&EntryClear(env,character,previousExact,expected.target)))return false;
            // At most 128 detours per run.
            Require(_report.detours.Count<128,"Native detour bound exceeded.");
            // Native support loading is also the rejoin predicate: a later
            // authored cell must be generated/rendered/colliding while its
            // exact-feet cylinder and entry are clear of static terrain.
            var rejoins=new Dictionary<Vector3Int,int>();
            // Scans at most eight later outbound rows. When a cell repeats, its first index wins.
            for(int next=index+1;next<route.observations.Length&&next<=index+8&&route.observations[next].leg==0;next++)
                if(NativeStandReady(env,character,route.observations[next].target)&&!rejoins.ContainsKey(route.observations[next].target))rejoins.Add(route.observations[next].target,next);
            Require(rejoins.Count>0,"No native-ready rejoin beyond blocked cell "+expected.target);
            var queue=new Queue<Vector3Int>();queue.Enqueue(previousExact);
            // Breadth-first search from the previous cell. A cell is marked seen when it is
            // enqueued, so it keeps its first parent.
            var seen=new HashSet<Vector3Int>{previousExact};var parent=new Dictionary<Vector3Int,Vector3Int>();
            var steps=new[]{Vector2Int.right,Vector2Int.up,Vector2Int.left,Vector2Int.down};
            int visited=0;
            // The search gives up after 512 cells have been dequeued.
            while(queue.Count>0&&visited++<512)
            {
                var current=queue.Dequeue();
                // The first rejoin dequeued ends the search, so the path uses the fewest steps
                // allowed by the neighbour rules.
                if(rejoins.TryGetValue(current,out int rejoinIndex))
                {
                    var path=new List<Vector3Int>{current};
                    while(current!=previousExact){current=parent[current];path.Add(current);}
                    path.Reverse();
                    // For example, a blocked row at index 10 rejoining at index 13 gives
                    // replacedCells = 4.
                    var report=new DetourReport{blocked=expected.target,start=previousExact,rejoin=path[path.Count-1],path=path.ToArray(),replacedCells=rejoinIndex-index+1,visited=visited};
                    Require(!path.Contains(expected.target),"Detour still crosses blocked waypoint.");
                    // Using this index in the filtered list relies on leg-0 rows forming the
                    // array's prefix, which holds for routes built by both builders here.
                    var expectedAfter=route.observations.Where(r=>r.leg==0).ToList();
                    expectedAfter.RemoveRange(index,report.replacedCells);
                    // The start cell is already the row before index, so only later path cells are
                    // inserted. Path start,a,b,c,rejoin replaces rows 10..13 with a,b,c,rejoin.
                    expectedAfter.InsertRange(index,path.Skip(1).Select(p=>new ExpectedRow{target=p}));
                    // Already recorded materials are reattached by cell, using the first value per
                    // cell. New cells get none and are filled while recording.
                    var materialByCell=route.observations.Where(r=>!string.IsNullOrEmpty(r.supportVoxel)).GroupBy(r=>r.target).ToDictionary(g=>g.Key,g=>g.First().supportVoxel);
                    var outbound=new List<ExpectedRow>();
                    for(int pass=0;pass<2;pass++)
                    {
                        // Pass 0 uses the outbound cells and pass 1 the same cells reversed. Step
                        // numbers restart at 0 in each pass.
                        var cells=pass==0?expectedAfter.Select(r=>r.target).ToArray():expectedAfter.AsEnumerable().Reverse().Select(r=>r.target).ToArray();
                        for(int step=0;step<cells.Length;step++)
                        {
                            var row=new ExpectedRow{leg=pass,step=step,target=cells[step],rising=step>0&&cells[step].y>cells[step-1].y};materialByCell.TryGetValue(row.target,out row.supportVoxel);
                            // On a descent, the row gets a 0.15 horizontal nudge along the step
                            // direction.
                            if(step>0&&cells[step].y<cells[step-1].y)row.downhillAim=new Vector2(cells[step].x-cells[step-1].x,cells[step].z-cells[step-1].z).normalized*.15f;
                            outbound.Add(row);
                        }
                    }
                    // 6000 matches a 3000-cell tour traced twice.
                    Require(outbound.Count<=6000,"Detours exceed bounded tour length.");
                    // The caller next reads observations[index], which is now the first detour
                    // cell. Path cells already passed the stand and entry checks that trigger
                    // detours.
                    route.observations=outbound.ToArray();_report.detours.Add(report);
                    Debug.Log("Player native detour: blocked="+report.blocked+" cells="+path.Count+" rejoin="+report.rejoin);
                    return true;
                }
                // Each cell has twelve candidates: four horizontal steps, each one level down,
                // level, or one up.
                foreach(var step in steps)for(int dy=-1;dy<=1;dy++)
                {
                    var neighbour=current+new Vector3Int(step.x,dy,step.y);
                    // Excludes the blocked cell, cells more than 8 columns from the start on
                    // either axis, cells that are not stand-ready, and steps whose entry sweep
                    // hits something.
                    if(neighbour==expected.target||seen.Contains(neighbour)||Math.Abs(neighbour.x-previousExact.x)>8||Math.Abs(neighbour.z-previousExact.z)>8||!NativeStandReady(env,character,neighbour)||!EntryClear(env,character,current,neighbour))continue;
                    seen.Add(neighbour);parent[neighbour]=current;queue.Enqueue(neighbour);
                }
            }
            // Diagnostics for the blocked cell and its entry are captured before throwing, so they
            // still reach the report.
            CaptureBlockedCell(env,character,new Row{target=expected.target});CaptureBlockedEntry(character,previousExact,expected.target);
            throw new InvalidOperationException("No bounded native collision detour for "+expected.target+"; visited="+visited);
        }
        private static bool NativeSupportReady(VoxelPlayEnvironment env,Vector3Int feet)
        {
            // Support is the voxel directly below the feet cell. Its chunk must be populated,
            // rendered, carrying a collider mesh, and active.
            return env.GetVoxelIndex(feet+new Vector3(.5f,-.5f,.5f),out var chunk,out _,false)&&chunk!=null&&chunk.isPopulated&&chunk.isRendered&&chunk.hasColliderMesh&&chunk.gameObject.activeInHierarchy;
        }
        private static bool NativeStandReady(VoxelPlayEnvironment env,CharacterController character,Vector3Int feet)
        {
            if(!NativeSupportReady(env,feet)||!CapsuleClear(env,character,feet))return false;
            // A 0.4-long downward ray from 0.2 above the feet must also hit another collider
            // within 0.15 of the feet level, confirming a physical floor there.
            return Physics.RaycastAll(feet+new Vector3(.5f,.2f,.5f),Vector3.down,.4f,-1,QueryTriggerInteraction.Ignore).Any(hit=>hit.collider!=character&&Mathf.Abs(hit.point.y-feet.y)<.15f);
        }

        // Clear when every voxel over the controller's height is known empty or
        // not solid and no other collider overlaps the standing capsule.
        private static bool CapsuleClear(VoxelPlayEnvironment env,CharacterController character,Vector3Int feet)
        {
            // For example, a height of 1.8 gives two cells: the feet cell and the one above.
            int cells=Mathf.CeilToInt(character.height);
            for(int y=0;y<cells;y++)
            {
                var sample=feet+new Vector3(.5f,y+.5f,.5f);
                // An unresolved voxel blocks unless the engine cache knows its chunk is empty.
                if(!env.GetVoxelIndex(sample,out var chunk,out int voxelIndex,false)||chunk==null){if(!NativeKnownEmpty(env,sample))return false;continue;}
                // A chunk whose content is not populated cannot be judged, so it counts as
                // blocking.
                if(!chunk.isPopulated)return false;
                int type=chunk.voxels[voxelIndex].typeIndex;
                var definition=env.GetVoxelDefinition(type);
                if(type>2&&definition!=null&&definition.isSolid)return false;
            }
            // The capsule is lifted 0.05 so the floor collider under the feet is not reported as
            // an overlap.
            var center=(Vector3)feet+new Vector3(.5f,.05f,.5f);
            var overlaps=Physics.OverlapCapsule(center+Vector3.up*character.radius,center+Vector3.up*(character.height-character.radius),character.radius,-1,QueryTriggerInteraction.Ignore);
            return !overlaps.Any(collider=>collider!=character);
        }

        private static bool EntryClear(VoxelPlayEnvironment env,CharacterController character,Vector3Int from,Vector3Int to)
        {
            // Both checks use the higher feet level. A step up is therefore tested as if already
            // raised, and a step down is tested at departure height.
            int fixtureY=Math.Max(from.y,to.y);
            if(!CapsuleClear(env,character,new Vector3Int(to.x,fixtureY,to.z)))return false;
            Vector3 start=new Vector3(from.x+.5f,fixtureY+.05f,from.z+.5f);
            Vector3 delta=new Vector3(to.x-from.x,0f,to.z-from.z);
            float distance=delta.magnitude;
            // Reached only for same-column moves, which need no sweep beyond the capsule check.
            if(distance<.001f)return true;
            Vector3 dir=delta/distance,centerStart=start+Vector3.up*character.radius,centerEnd=start+Vector3.up*(character.height-character.radius);
            var hits=Physics.CapsuleCastAll(centerStart,centerEnd,character.radius,dir,distance,-1,QueryTriggerInteraction.Ignore);
            return !hits.Any(hit=>hit.collider!=character);
        }

        /// <summary>
        /// Replays the generator's committed voxel writes, then returns the highest y in each x,z
        /// column that holds one of three road materials.
        /// </summary>
        private static Dictionary<Vector2Int,int> ReadRecipeHeights(IsekaiLandmarkGenerator generator)
        {
            var field=typeof(IsekaiLandmarkGenerator).GetField("_committedChunkWrites",BindingFlags.Instance|BindingFlags.NonPublic);
            var entryType=typeof(IsekaiLandmarkGenerator).GetNestedType("CommittedVoxelWrite",BindingFlags.NonPublic);
            // Throws if the private members are missing. The next check also fails when no writes
            // were committed.
            Require(field!=null&&entryType!=null,"Owned recipe ABI unavailable.");
            var committed=(System.Collections.IDictionary)field.GetValue(generator);
            var index=entryType.GetField("LocalVoxelIndex");var definition=entryType.GetField("Definition");var flags=entryType.GetField("Flags");
            Require(committed!=null&&committed.Count>0&&index!=null&&definition!=null&&flags!=null,"Owned recipe ABI incomplete.");
            var placements=new Dictionary<Vector3Int,VoxelDefinition>();
            foreach(DictionaryEntry chunk in committed)foreach(var entry in (System.Collections.IEnumerable)chunk.Value)
            {
                int local=(ushort)index.GetValue(entry);
                // The local index decodes as x = local%16, y = local/256, z = (local/16)%16,
                // offset by the chunk key times 16. For example, local 300 gives (12,1,2).
                var cell=(Vector3Int)chunk.Key*16+new Vector3Int(local%16,local/256,local/16%16);
                // Erase writes remove an earlier placement and other writes overwrite it, so the
                // outcome follows the dictionary's enumeration order.
                if(((DeferredVoxelWriteFlags)flags.GetValue(entry)&DeferredVoxelWriteFlags.Erase)!=0)placements.Remove(cell);
                else placements[cell]=(VoxelDefinition)definition.GetValue(entry);
            }
            return placements.Where(p=>p.Value==generator.shrineStone||p.Value==generator.bambooPlank||p.Value==generator.mossyEarth)
                .GroupBy(p=>new Vector2Int(p.Key.x,p.Key.z)).ToDictionary(g=>g.Key,g=>g.Max(p=>p.Key.y));
        }

        /// <summary>
        /// Breadth-first search over walkable columns. It returns the path, start included, to the
        /// first cell at least 32 columns away whose support chunk is not populated.
        /// </summary>
        private static Vector3Int[] FindExtension(VoxelPlayEnvironment env,Vector3Int start,Dictionary<Vector2Int,int> roads,IsekaiGenerationPlanEntry[] structures)
        {
            var queue=new Queue<Vector3Int>();var parent=new Dictionary<Vector3Int,Vector3Int>();
            var heights=new Dictionary<Vector2Int,int>();var seen=new HashSet<Vector2Int>();
            var horizon=new Vector2Int(start.x,start.z);
            queue.Enqueue(start);seen.Add(horizon);
            var terrain=(Terrain3DGenerator)env.world.terrainGenerator;
            var steps=new[]{Vector2Int.right,Vector2Int.up,Vector2Int.left,Vector2Int.down};
            int visited=0;
            while(queue.Count>0&&visited++<8192)
            {
                var cell=queue.Dequeue();
                var point=new Vector2Int(cell.x,cell.z);
                // Compares squared distances. For example, an offset of 30 by 10 gives 1000, which
                // is under 1024, so that cell does not qualify yet.
                if((point-horizon).sqrMagnitude>=32*32)
                {
                    // Far enough from the start: the first cell whose support
                    // chunk is not yet populated ends the extension.
                    if(!env.GetVoxelIndex(cell+Vector3.one*.5f+Vector3.down,out var support,out _,false)||support==null||!support.isPopulated)
                    {
                        var route=new List<Vector3Int>{cell};
                        while(cell!=start){cell=parent[cell];route.Add(cell);}
                        route.Reverse();
                        Debug.Log("Player terrain extension: visited="+visited+" length="+route.Count+" target="+route[route.Count-1]);
                        return route.ToArray();
                    }
                }
                foreach(var step in steps)
                {
                    var next=point+step;
                    // Skips columns already seen, beyond radius 96, or inside any structure
                    // footprint.
                    if(seen.Contains(next)||(next-horizon).sqrMagnitude>96*96||structures.Any(e=>e.Contains(next.x,next.y)))continue;
                    if(!heights.TryGetValue(next,out int candidateSupport))
                    {
                        // Support height is cached per column. Road tops take precedence over
                        // terrain ground level.
                        candidateSupport=roads.TryGetValue(next,out int road)?road:env.GetTerrainInfo(next.x,next.y).groundLevel;
                        heights[next]=candidateSupport;
                    }
                    int nextY=candidateSupport+1;
                    // Rejects rises or drops of more than one level, and supports at or below
                    // water when the world has water. Non-road columns are also rejected when
                    // their feet or head cell has positive density.
                    if(Mathf.Abs(nextY-cell.y)>1||(env.hasWater&&candidateSupport<=env.waterLevel)||(!roads.ContainsKey(next)&&(terrain.EvaluateDensity(next.x,nextY,next.y)>0f||terrain.EvaluateDensity(next.x,nextY+1,next.y)>0f)))continue;
                    var candidate=new Vector3Int(next.x,nextY,next.y);
                    // seen is keyed by column, so each column is entered once and at one height.
                    seen.Add(next);parent[candidate]=cell;queue.Enqueue(candidate);
                }
            }
            // Throws when the frontier empties or 8192 dequeues pass without a result.
            throw new InvalidOperationException("No bounded unpopulated terrain extension; visited="+visited);
        }

        private static IEnumerable<Vector2Int> Sample(IsekaiGenerationPlanEntry route)
        {
            // Rasterizes Start to End, or Start to Via to End. The Via cell is skipped on the
            // second segment so it appears only once.
            var first=Segment(route.Start,route.HasVia?route.Via:route.End);
            return route.HasVia?first.Concat(Segment(route.Via,route.End).Skip(1)):first;
        }
        private static IEnumerable<Vector2Int> Segment(Vector2Int start,Vector2Int end)
        {
            // Integer line stepping that includes both ends. For example, (0,0) to (3,1) yields
            // (0,0), (1,0), (2,1), (3,1).
            int x=start.x,z=start.y,dx=Math.Abs(end.x-x),dz=Math.Abs(end.y-z),sx=x<end.x?1:-1,sz=z<end.y?1:-1,error=dx-dz;
            while(true)
            {
                yield return new Vector2Int(x,z);
                if(x==end.x&&z==end.y)yield break;
                int doubled=error*2;
                if(doubled>-dz){error-=dz;x+=sx;}
                // One iteration can advance both axes, producing diagonal steps.
                if(doubled<dx){error+=dx;z+=sz;}
            }
        }

        /// <summary>
        /// Extends the baseline outbound cells through eight waypoints inset
        /// from the finite world bounds, then appends the reversed return pass.
        /// Every row remains individually native-verified and replayed by input.
        /// </summary>
        private static void ExpandPoolTour(IxdeZaOfflineCompositionRoot root,Route route)
        {
            var env=root.Environment;
            Require(!env.world.infinite&&env.world.extents.x>=128&&env.world.extents.z>=128,"Finite regional world required for pool tour.");
            // Single throws unless exactly one landmark generator is attached.
            var recipe=env.world.detailGenerators.OfType<IsekaiLandmarkGenerator>().Single();
            var roads=ReadRecipeHeights(recipe);
            // Non-route plan entries are the footprints that both searches avoid.
            var structures=recipe.GenerationPlan.Where(e=>!e.IsRoute).ToArray();
            // Tour bounds are inset 64 from the world edges. For example, centre 0 with extents
            // 200 gives -136..136.
            int xMin=Mathf.CeilToInt(env.world.center.x-env.world.extents.x+64);
            int xMax=Mathf.FloorToInt(env.world.center.x+env.world.extents.x-64);
            int zMin=Mathf.CeilToInt(env.world.center.z-env.world.extents.z+64);
            int zMax=Mathf.FloorToInt(env.world.center.z+env.world.extents.z-64);
            int xMid=(xMin+xMax)/2,zMid=(zMin+zMax)/2;
            // Corners and edge midpoints, visited in a loop starting at (xMin,zMax).
            var waypoints=new[]
            {
                new Vector2Int(xMin,zMax),new Vector2Int(xMid,zMax),new Vector2Int(xMax,zMax),
                new Vector2Int(xMax,zMid),new Vector2Int(xMax,zMin),new Vector2Int(xMid,zMin),
                new Vector2Int(xMin,zMin),new Vector2Int(xMin,zMid)
            };
            // The baseline outbound cells come first, so the tour continues from the route's last
            // cell.
            var cells=route.observations.Where(r=>r.leg==0).Select(r=>r.target).ToList();
            // One height cache is shared by every leg.
            var heights=new Dictionary<Vector2Int,int>();
            foreach(var waypoint in waypoints)
                cells.AddRange(FindTourLeg(env,cells[cells.Count-1],waypoint,roads,heights,structures).Skip(1));
            // 3000 cells become at most 6000 rows once the return pass is added, the same bound
            // detours enforce.
            Require(cells.Count<=3000,"Pool tour exceeds bounded route length.");
            var expectedOutbound=new List<ExpectedRow>();
            for(int pass=0;pass<2;pass++)
            {
                var sequence=pass==0?cells.ToArray():cells.AsEnumerable().Reverse().ToArray();
                for(int step=0;step<sequence.Length;step++)
                {
                    var row=new ExpectedRow{leg=pass,step=step,target=sequence[step],rising=step>0&&sequence[step].y>sequence[step-1].y};
                    if(step>0&&sequence[step].y<sequence[step-1].y)row.downhillAim=new Vector2(sequence[step].x-sequence[step-1].x,sequence[step].z-sequence[step-1].z).normalized*.15f;
                    expectedOutbound.Add(row);
                }
            }
            // Materials stay empty and completed is cleared. The recorded travel that follows
            // fills the materials and then sets completed.
            route.observations=expectedOutbound.ToArray();route.completed=false;route.poolTour=true;
            Debug.Log("Player pool tour: rows="+expectedOutbound.Count+" bounds="+xMin+","+zMin+" to "+xMax+","+zMax);
        }

        // Native provider terrain only: Terrain3DGenerator heights/density,
        // roads, water, vertical extents, and structure footprints decide the
        // graph. No teleport/correction and no terrain/userland movement edit.
        private static Vector3Int[] FindTourLeg(VoxelPlayEnvironment env,Vector3Int start,Vector2Int goal,Dictionary<Vector2Int,int> roads,Dictionary<Vector2Int,int> heights,IsekaiGenerationPlanEntry[] structures)
        {
            // Ordered by rank, then by serial. Serials are unique, so the set never drops a node
            // as a duplicate.
            var frontier=new SortedSet<TourNode>(Comparer<TourNode>.Create((a,b)=>a.rank!=b.rank?a.rank.CompareTo(b.rank):a.serial.CompareTo(b.serial)));
            var parent=new Dictionary<Vector3Int,Vector3Int>();
            // A column is marked seen when first queued and keeps its first parent, so legs are
            // not guaranteed to be shortest.
            var seen=new HashSet<Vector2Int>{new Vector2Int(start.x,start.z)};
            int serial=0,visited=0;
            frontier.Add(new TourNode{cell=start});
            var terrain=(Terrain3DGenerator)env.world.terrainGenerator;
            var steps=new[]{Vector2Int.right,Vector2Int.up,Vector2Int.left,Vector2Int.down};
            // Expands at most 131072 nodes.
            while(frontier.Count>0&&visited++<131072)
            {
                var current=frontier.Min;frontier.Remove(current);
                var point=new Vector2Int(current.cell.x,current.cell.z);
                // Arriving within 16 columns of the goal ends the leg.
                if((point-goal).sqrMagnitude<=16*16)
                {
                    var target=current.cell;var result=new List<Vector3Int>{target};
                    while(target!=start){target=parent[target];result.Add(target);}
                    result.Reverse();
                    Debug.Log("Player pool tour leg: goal="+goal+" reached="+current.cell+" cells="+result.Count+" visited="+visited);
                    return result.ToArray();
                }
                foreach(var step in steps)
                {
                    var point2=point+step;
                    // Stays 16 columns inside the world extents on both axes, and outside
                    // structure footprints.
                    if(seen.Contains(point2)||Mathf.Abs(point2.x-env.world.center.x)>env.world.extents.x-16
                        ||Mathf.Abs(point2.y-env.world.center.z)>env.world.extents.z-16
                        ||structures.Any(e=>e.Contains(point2.x,point2.y)))continue;
                    if(!heights.TryGetValue(point2,out int candidateSupport))
                    {
                        candidateSupport=roads.TryGetValue(point2,out int road)?road:env.GetTerrainInfo(point2.x,point2.y).groundLevel;
                        heights[point2]=candidateSupport;
                    }
                    int candidateY=candidateSupport+1;
                    // Same step and water limits as the extension search. Supports must also lie
                    // in the world's vertical extent, with three cells of headroom below its top.
                    if(Mathf.Abs(candidateY-current.cell.y)>1||(env.hasWater&&candidateSupport<=env.waterLevel)
                        ||candidateSupport+3>env.world.center.y+env.world.extents.y||candidateSupport<env.world.center.y-env.world.extents.y)continue;
                    if(!roads.ContainsKey(point2)&&(terrain.EvaluateDensity(point2.x,candidateY,point2.y)>0f||terrain.EvaluateDensity(point2.x,candidateY+1,point2.y)>0f))continue;
                    var candidate=new Vector3Int(point2.x,candidateY,point2.y);
                    seen.Add(point2);parent[candidate]=current.cell;
                    // rank is the steps so far plus the Manhattan distance to the goal.
                    frontier.Add(new TourNode{cell=candidate,cost=current.cost+1,rank=current.cost+1+Math.Abs(point2.x-goal.x)+Math.Abs(point2.y-goal.y),serial=++serial});
                }
            }
            throw new InvalidOperationException("Bounded pool tour planning failed: goal="+goal+" visited="+visited);
        }
        /// <summary>
        /// Frontier node: cost counts steps from the leg start, and serial breaks rank ties in
        /// insertion order.
        /// </summary>
        private sealed class TourNode {public Vector3Int cell;public int cost,rank,serial;}

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            // Without a report argument, nothing is installed.
            if(string.IsNullOrEmpty(Argument("report")))return;
            var go=new GameObject("IxdeZa terrain travel probe");
            // The probe's object survives scene loads, so its coroutine keeps running while worlds
            // load.
            DontDestroyOnLoad(go);go.AddComponent<IxdeZaTerrainTravelProbe>();
        }

        private IEnumerator Start()
        {
            // runInBackground keeps frames advancing when the window lacks focus.
            UnityEngine.Application.runInBackground=true; _report.processId=System.Diagnostics.Process.GetCurrentProcess().Id;
            _report.player=!UnityEngine.Application.isEditor;_report.unity=UnityEngine.Application.unityVersion;
            IEnumerator routine=null;
            try{routine=Run();}catch(Exception exception){_report.failure=exception.ToString();}
            while(routine!=null)
            {
                object current;
                // Run is advanced by hand, one frame at a time, so an exception from any frame is
                // recorded and ends the loop instead of escaping.
                try {if(!routine.MoveNext())break;current=routine.Current;}
                catch(Exception exception){_report.failure=exception.ToString();break;}
                yield return current;
            }
            (routine as IDisposable)?.Dispose();
            string report=Argument("report");
            // A relative report path logs an error and exits with code 1 without writing a report.
            if(!Path.IsPathRooted(report)){Debug.LogError("Terrain travel requires absolute report path.");IxdeZaApplicationExit.Request(1);yield break;}
            Directory.CreateDirectory(Path.GetDirectoryName(report));File.WriteAllText(report,JsonUtility.ToJson(_report,true));
            // One more frame passes after writing before exit is requested.
            yield return null;IxdeZaApplicationExit.Request(_report.success?0:1);
        }

        private IEnumerator Run()
        {
            string catalog=Argument("catalog"),routePath=Argument("route");
            // Phase defaults to replay. Every other phase records.
            string phase=Argument("phase") ?? "replay";
            Require(phase=="create"||phase=="expand"||phase=="record"||phase=="replay","Unsupported terrain travel phase.");
            bool record=phase!="replay";_report.phase=phase;
            Require(Path.IsPathRooted(catalog)&&Path.IsPathRooted(routePath)&&Path.IsPathRooted(Argument("report")),"Absolute isolated catalog/route/report paths required.");
            Require(!IxdeZaNetworkLaunchOptions.IsRequested,"Offline fixture only.");
            // create starts without a route and builds one after the world is saved.
            Route route=phase=="create"?null:JsonUtility.FromJson<Route>(File.ReadAllText(routePath));
            // Loaded routes must be non-empty and flagged as containing an unpopulated extension.
            // Replay also needs completed.
            if(phase!="create")Require(route!=null&&(record||route.completed)&&route.unpopulatedExtension&&route.observations!=null&&route.observations.Length>0,"Native terrain route required.");
            var entries=new IxdeZaOfflineWorldCatalog(catalog).ReadEntries();
            // create needs an empty catalog and no existing route file. The other phases need
            // exactly one world.
            Require(phase=="create"?entries.Count==0&&!File.Exists(routePath):entries.Count==1,"Create requires empty isolated catalog/new route; load requires one world.");
            // One 240-second deadline covers waiting for the root and waiting for world readiness.
            float deadline=Time.realtimeSinceStartup+240f;IxdeZaOfflineCompositionRoot root;
            do{root=FindAnyObjectByType<IxdeZaOfflineCompositionRoot>();if(root!=null&&root.InteractiveLaunchShell!=null)break;yield return null;}while(Time.realtimeSinceStartup<deadline);
            // The root must not be ready yet, because a world is requested below.
            Require(root!=null&&root.InteractiveLaunchShell!=null&&!root.IsReady,"Interactive shell unavailable.");
            root.ConfigureInteractiveWorldCatalogForTests(catalog);
            if(phase=="create")root.InteractiveLaunchShell.RequestNewWorld("Player terrain travel",IxdeZaBuiltInPack.Mmo,WorldGameplayMode.LowPopulation,true);
            else root.InteractiveLaunchShell.RequestLoadWorld(entries[0].WorldSlot);
            // The root's generation work is the landmark's and the entry's (its warmup holds the controller).
            MethodInfo generationBusy=typeof(IxdeZaOfflineCompositionRoot).GetMethod("HasGenerationWorkInProgress",BindingFlags.Instance|BindingFlags.NonPublic);
            while((!root.IsReady||(bool)generationBusy.Invoke(root,null))&&Time.realtimeSinceStartup<deadline)yield return null;
            // Loaded phases also require a restored save.
            Require(root.IsReady&&(phase=="create"||root.HasRestoredSave)&&root.Controller!=null&&root.Controller.enabled,"Runtime not ready: "+(root==null?"missing":root.StatusMessage));
            // The new world is saved immediately, so the catalog entry and save files exist for
            // ReadWorld.
            if(phase=="create")Require(root.SaveNow(),"Initial Player world save failed: "+(root==null?"missing":root.StatusMessage));
            // The catalog is re-read because create has just added the world. Single throws unless
            // there is exactly one.
            entries=new IxdeZaOfflineWorldCatalog(catalog).ReadEntries();
            var basePath=Path.Combine(catalog,entries.Single().WorldSlot,"world");
            var before=ReadWorld(basePath);
            // The route is built from the live runtime and the saved image and written before the
            // provenance check, which it must then pass.
            if(phase=="create"){route=CreateLiveRoute(root,before);Directory.CreateDirectory(Path.GetDirectoryName(routePath));File.WriteAllText(routePath,JsonUtility.ToJson(route,true));}
            Require(before.HasGenerationProvenance&&before.GenerationProvenance.WorldId.ToString()==route.worldId&&before.GenerationProvenance.ConfigHash.ToString()==route.configHash&&before.GenerationProvenance.TemplateSourceHash.ToString()==route.templateSourceHash&&before.GenerationProvenance.TemplateKey.Value==route.templateKey,"Route/source provenance mismatch.");
            Require(root.Environment.world.seed==route.seed&&root.ActorEntityId.ToString()==route.actorId,"Seed/actor mismatch.");
            _report.seed=route.seed;_report.worldId=route.worldId;_report.actorId=route.actorId;_report.configHash=route.configHash;_report.templateSourceHash=route.templateSourceHash;_report.loadedGeneration=root.SaveGeneration;
            // The route file is rewritten with the tour before travel. Travel then records
            // materials into it.
            if(phase=="expand"){Require(route.completed&&!route.poolTour,"Expand requires completed baseline route.");ExpandPoolTour(root,route);File.WriteAllText(routePath,JsonUtility.ToJson(route,true));}
            var env=root.Environment;var controller=root.Controller;var character=controller.characterController;
            Require(character!=null&&character.enabled&&!controller.isFlying,"Native grounded controller required.");
            _report.initialPosition=controller.transform.position;_report.environmentEnabled=env.enabled;_report.distanceAnchor=env.distanceAnchor!=null?env.distanceAnchor.name:"none";
            var initiallyPopulated=new Dictionary<Vector3Int,bool>();
            // Population is sampled once per distinct target, before any movement.
            foreach(var row in route.observations.Select(r=>r.target).Distinct())initiallyPopulated[row]=env.GetVoxelIndex(row+Vector3.one*.5f+Vector3.down,out var support,out _,false)&&support!=null&&support.isPopulated;
            _report.initiallyMissingSupports=initiallyPopulated.Count(pair=>!pair.Value);
            // Constructing the tracker here captures the initial chunk usage.
            var lifecycle=new LifecycleTracker(env,_report);
            // The prior devices are kept so finally can restore them. The added virtual keyboard
            // and mouse receive the synthetic state.
            var priorKeyboard=Keyboard.current;var priorMouse=Mouse.current;
            var keyboard=InputSystem.AddDevice<Keyboard>();var mouse=InputSystem.AddDevice<Mouse>();
            try
            {
                keyboard.MakeCurrent();mouse.MakeCurrent();
                // Identity rotation aligns the controller's right and forward with world +x and
                // +z, which the D/A and W/S choice below relies on. Yielding one frame lets it
                // apply.
                controller.transform.rotation=Quaternion.identity;controller.mouseLook.Init(controller.transform,env.cameraMain.transform,env.input);yield return null;
                // Spawn must be within 3 horizontal units of the first target's centre.
                Require(Vector2.Distance(new Vector2(controller.transform.position.x,controller.transform.position.z),new Vector2(route.observations[0].target.x+.5f,route.observations[0].target.z+.5f))<3,"Spawn outside route approach; do not teleport.");
                // Pool tours get 1.5 s per row, capped at one hour; for example, 2000 rows gives
                // 3000 s. Other routes get 360 s.
                float overallDeadline=Time.realtimeSinceStartup+(route.poolTour?Mathf.Min(3600f,route.observations.Length*1.5f):360f);
                for(int routeIndex=0;routeIndex<route.observations.Length;routeIndex++)
                {
                    Require(root.IsReady,"Runtime lost during terrain travel: "+root.StatusMessage);
                    // Only recorded pool tours detour, and the changed route is saved immediately.
                    if(record&&route.poolTour&&TryNativeDetour(env,character,route,routeIndex))File.WriteAllText(routePath,JsonUtility.ToJson(route,true));
                    var expected=route.observations[routeIndex];
                    lifecycle.Observe();
                    // 0.151 leaves a margin over the 0.15 nudge that the builders write.
                    Require(expected.downhillAim.magnitude<.151f,"Downhill aim exceeds fixture bound.");
                    var row=new Row{leg=expected.leg,step=expected.step,target=expected.target,initialPopulationKnown=initiallyPopulated.TryGetValue(expected.target,out bool initialPopulated),initiallyPopulated=initialPopulated,rising=expected.rising};_report.observations.Add(row);
                    // Each row gets at most 6 s, or less if the overall deadline is closer.
                    float stepDeadline=Mathf.Min(Time.realtimeSinceStartup+6f,overallDeadline);
                    // Native controller jump remains the actual movement; terrain
                    // data chooses only which native keys are "physically" held.
                    float nextJumpPress=0f;
                    while(Time.realtimeSinceStartup<stepDeadline)
                    {
                        Require(root.IsReady,"Runtime lost during terrain travel: "+root.StatusMessage);
                        lifecycle.Observe();
                        var position=controller.transform.position;
                        float dx=row.target.x+.5f-position.x,dz=row.target.z+.5f-position.z;
                        // The capsule bottom is position.y + center.y - height/2, compared with
                        // the target cell's floor.
                        row.position=position;row.horizontalError=new Vector2(dx,dz).magnitude;row.verticalError=Mathf.Abs(position.y+character.center.y-character.height*.5f-row.target.y);row.grounded=character.isGrounded;row.airborneObserved|=!row.grounded;
                        if(env.input.GetButtonDown(InputButtonNames.Jump))row.jumpDownObserved++;
                        // The support under the target is read every frame, and its chunk is
                        // handed to the tracker.
                        if(env.GetVoxelIndex(row.target+Vector3.one*.5f+Vector3.down,out var support,out int index,false)&&support!=null)
                        {
                            lifecycle.Track(support);
                            row.supportPopulated=support.isPopulated;row.supportRendered=support.isRendered;row.supportCollider=support.hasColliderMesh;
                            var def=env.GetVoxelDefinition((int)support.voxels[index].typeIndex);row.supportVoxel=def==null?"empty":def.name;
                        }
                        if(row.horizontalError<.25f&&row.verticalError<.25f&&row.grounded){row.reached=true;break;}
                        var held=new List<Key>();
                        // Adds the descent nudge to the offset from the column centre.
                        float moveX=dx+expected.downhillAim.x,moveZ=dz+expected.downhillAim.y;
                        // Final settle means horizontally on target, grounded, but not at the
                        // target floor. The nudge is dropped and the key threshold tightens from
                        // 0.1 to 0.03, so an offset of 0.05 still holds a key.
                        bool finalSettle=row.horizontalError<.25f&&row.verticalError>=.25f&&row.grounded;
                        if(finalSettle){moveX=dx;moveZ=dz;}
                        float threshold=finalSettle?.03f:.1f;
                        if(Mathf.Abs(moveX)>threshold)held.Add(moveX>0?Key.D:Key.A);
                        if(Mathf.Abs(moveZ)>threshold)held.Add(moveZ>0?Key.W:Key.S);
                        // Jumps only on rising rows, while grounded, at most three times per row
                        // and at least 0.35 s apart.
                        if(expected.rising&&row.jumpPresses<3&&character.isGrounded&&Time.realtimeSinceStartup>=nextJumpPress)
                        {
                            held.Add(Key.Space);row.jumpPresses++;nextJumpPress=Time.realtimeSinceStartup+.35f;
                        }
                        // Replaces the whole keyboard state each frame, so any key missing from
                        // held is released.
                        InputSystem.QueueStateEvent(keyboard,new KeyboardState(held.ToArray()));
                        yield return null;
                    }
                    // All keys are released, and one frame passes before the checks or the next
                    // row.
                    InputSystem.QueueStateEvent(keyboard,new KeyboardState());
                    yield return null;
                    if(!row.reached)CaptureBlockedCell(env,character,row);
                    // While recording, an empty expected material accepts any observed material.
                    // Otherwise the observed name must equal it. Flying also fails the row.
                    Require(row.reached&&row.supportPopulated&&row.supportRendered&&row.supportCollider&&(record&&string.IsNullOrEmpty(expected.supportVoxel)||row.supportVoxel==expected.supportVoxel)&&!controller.isFlying,"Route blocked/material mismatch at leg="+row.leg+" step="+row.step+" target="+row.target+" actual="+row.position);
                    // The route file is rewritten after each recorded row, so progress persists.
                    if(record){expected.supportVoxel=row.supportVoxel;File.WriteAllText(routePath,JsonUtility.ToJson(route,true));}
                }
                lifecycle.Observe();
                // At least one target whose support was unpopulated before travel must have been
                // reached.
                Require(_report.observations.Any(r=>r.initialPopulationKnown&&!r.initiallyPopulated&&r.reached),"No initially unpopulated support traversed.");
                // Pool tours must show a support that was recycled, was unreadable at some sample,
                // and was readable at the last one.
                if(route.poolTour)Require(_report.lifecycle.supports.Any(s=>s.recycledObserved&&s.unavailableObserved&&s.readableAtEnd),"Pool tour did not observe native support recycle and return.");
                // The save generation must advance by exactly one from the loaded generation.
                Require(root.SaveNow()&&root.SaveGeneration==_report.loadedGeneration+1UL,"Post-travel save failed: "+root.StatusMessage);
                var after=ReadWorld(basePath);
                Require(after.GenerationProvenance.Equals(before.GenerationProvenance),"Post-travel provenance changed.");
                _report.savedGeneration=root.SaveGeneration;_report.savedChunkSnapshots=after.Chunks.Count;
                // Only a fully recorded pass marks the route completed, which replay requires.
                if(record){route.completed=true;File.WriteAllText(routePath,JsonUtility.ToJson(route,true));}
                _report.success=true;
            }
            finally
            {
                // The virtual devices are removed on every exit path. Prior devices are made
                // current again only if they are still added.
                InputSystem.RemoveDevice(keyboard);InputSystem.RemoveDevice(mouse);
                if(priorKeyboard!=null&&priorKeyboard.added)priorKeyboard.MakeCurrent();
                if(priorMouse!=null&&priorMouse.added)priorMouse.MakeCurrent();
            }
        }

        private static WorldSaveImage ReadWorld(string basePath)
        {
            // Decodes the manifest, then decodes the active world from the slot the manifest
            // names.
            var manifest=IdentityAwareGenerationCodec.Decode(File.ReadAllBytes(WorldSaveGenerationCoordinator.GetManifestPath(basePath)));
            return IdentityAwareWorldBundle.DecodeActiveWorld(manifest,File.ReadAllBytes(WorldSaveGenerationCoordinator.GetWorldSlotPath(basePath,manifest.Slot)));
        }

        /// <summary>
        /// Every failed check throws InvalidOperationException, which Start records as the report's
        /// failure.
        /// </summary>
        private static void Require(bool condition,string message){if(!condition)throw new InvalidOperationException(message);}
        /// <summary>
        /// Arguments take the form --ixdeza-terrain-travel-name=value. The first match wins,
        /// and a missing argument gives null.
        /// </summary>
        private static string Argument(string name){return System.Environment.GetCommandLineArgs().FirstOrDefault(a=>a.StartsWith(Prefix+name+"=",StringComparison.Ordinal))?.Substring((Prefix+name+"=").Length);}
    }
}
