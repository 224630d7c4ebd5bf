/*
 * Answers projectile questions (launch origin, swept hits, blast line of sight) by combining Unity
 * physics overlap and cast queries with a sweep through VoxelPlay terrain. Each public query
 * clears the missing-chunk record and stamps the current frame, then runs the shared TryTrace,
 * which checks colliders at the start point, then casts along the segment, then sweeps voxels up
 * to the nearest physics hit. When the voxel sweep cannot run, the query fails and the chunk it
 * reported is kept, but MissingChunkOrigin exposes it only during the frame of the last clear. A
 * second class raises VoxelPlay view distances, fog, distant-terrain settings and the chunk pool
 * size.
 */
using System;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    public sealed class IxdeZaTimedProjectileWorldQuery : ITimedProjectileLaunchQuery, ITimedProjectileWorldQuery, IDisposable
    {
        /// <summary>
        /// Added to the body's Y to give the launch point.
        /// </summary>
        public const double LaunchHeight = 1.35;

        private readonly VoxelPlay4ProjectileVoxelQuery _voxels;
        private readonly Func<EntityId, Collider> _body;
        private readonly Func<EntityId, EntityId, bool> _legalTarget;
        /// <summary>
        /// Set only when a voxel sweep fails; read through MissingChunkOrigin together with
        /// _missingFrame.
        /// </summary>
        private Vector3Int? _missingChunk;
        internal VoxelPlayEnvironment Environment { get; }
        internal bool CanRequestChunks => _voxels.CanRequestChunks;
        /// <summary>
        /// Returns null in any later frame, so a stale chunk from an earlier query is never
        /// reported.
        /// </summary>
        public Vector3Int? MissingChunkOrigin => _missingFrame == Time.frameCount ? _missingChunk : null;
        private int _missingFrame = -1;
        /// <summary>
        /// The environment is not null-checked here, but the two delegates are: the collider lookup
        /// and the owner-to-target legality test are both required.
        /// </summary>
        public IxdeZaTimedProjectileWorldQuery(VoxelPlayEnvironment environment,Func<EntityId,Collider> body,Func<EntityId,EntityId,bool> legalTarget)
        {Environment=environment;_voxels=new VoxelPlay4ProjectileVoxelQuery(environment);_body=body??throw new ArgumentNullException(nameof(body));_legalTarget=legalTarget??throw new ArgumentNullException(nameof(legalTarget));}
        public void Dispose(){_missingChunk=null;_voxels.Dispose();}
        public bool TryBeginBatch(out IDisposable batch){_missingChunk=null;return _voxels.TryBeginBatch(out batch);}
        /// <summary>
        /// Tests a zero-length sweep at the raised point, ignoring the actor's own collider, so a
        /// launch point that overlaps anything is refused.
        /// </summary>
        public bool TryGetLaunchOrigin(EntityId actor,AbilityVector bodyPosition,double collisionRadius,out AbilityVector origin)
        {ClearMissingChunk();origin=default;if(!actor.IsValid||collisionRadius<=0d)return false;AbilityVector candidate=new(bodyPosition.X,bodyPosition.Y+LaunchHeight,bodyPosition.Z);TimedProjectileSweep reject;if(!TryTrace(candidate,candidate,collisionRadius,_body(actor),null,out reject)||reject.Collided)return false;origin=candidate;return true;}
        public bool TrySweep(EntityId owner,AbilityVector start,AbilityVector end,double radius,out TimedProjectileSweep hit){ClearMissingChunk();hit=default;return owner.IsValid&&radius>0d&&TryTrace(start,end,radius,_body(owner),null,out hit);}
        /// <summary>
        /// An illegal target returns true with exposed false, which counts as an answered query.
        /// Otherwise a zero-radius line runs from the blast to the target, ignoring the target's
        /// collider, and the target is exposed if nothing blocks it or the only hit lies exactly at
        /// the target.
        /// </summary>
        public bool TryGetBlastExposure(EntityId owner,EntityId target,AbilityVector center,AbilityVector targetPosition,out bool exposed)
        {ClearMissingChunk();exposed=false;if(!owner.IsValid||!target.IsValid||!Valid(center)||!Valid(targetPosition))return false;if(!_legalTarget(owner,target))return true;TimedProjectileSweep hit;if(!TryTrace(center,targetPosition,0d,null,_body(target),out hit))return false;exposed=!hit.Collided||hit.Fraction==1d;return true;}
        private bool TryTrace(AbilityVector start,AbilityVector end,double radius,Collider ignoredSource,Collider ignoredTarget,out TimedProjectileSweep hit)
        {
            // Radii outside 0 to 1, invalid points and segments longer than 64 make the query
            // unanswerable rather than a miss.
            hit=default;if(!Valid(start)||!Valid(end)||double.IsNaN(radius)||radius<0d||radius>1d)return false;
            double dx=end.X-start.X,dy=end.Y-start.Y,dz=end.Z-start.Z,length=Math.Sqrt(dx*dx+dy*dy+dz*dz);if(length>64d)return false;
            // SyncTransforms pushes pending transform changes into physics so the overlaps and
            // casts see current positions.
            Vector3 point=Vector(start),delta=new Vector3((float)dx,(float)dy,(float)dz);Physics.SyncTransforms();
            bool collided=false;double exactFraction=1d,exactBody=double.PositiveInfinity;
            // A sphere of radius zero is approximated by 0.001 for the first overlap, so for zero
            // radius each candidate is checked again by type. Non-convex meshes use a zero-radius
            // overlap, controllers use TryContainsController, and other supported shapes use
            // ClosestPoint. Shapes that cannot be tested set exactBody to 0 instead of counting as
            // a hit. With a positive radius any overlap is a hit at fraction 0.
            foreach(Collider collider in Physics.OverlapSphere(point,radius>0d?(float)radius:.001f,~0,QueryTriggerInteraction.Ignore)){if(Ignore(collider,ignoredSource,ignoredTarget))continue;if(radius==0d){if(collider is MeshCollider mesh&&!mesh.convex){if(Array.IndexOf(Physics.OverlapSphere(point,0f,~0,QueryTriggerInteraction.Ignore),collider)<0)continue;collided=true;exactFraction=0d;break;}if(collider is CharacterController cc){if(!TryContainsController(cc,point,out bool contains)){exactBody=0d;continue;}if(!contains)continue;collided=true;exactFraction=0d;break;}if(!(collider is BoxCollider or SphereCollider or CapsuleCollider)&&(collider is not MeshCollider mesh2||!mesh2.convex)){exactBody=0d;continue;}if((collider.ClosestPoint(point)-point).sqrMagnitude>1e-12f)continue;}collided=true;exactFraction=0d;break;}
            // Keeps the smallest clamped distance over length; because exactFraction starts at 1,
            // a hit exactly at the end still counts.
            if(!collided&&length>0d){Vector3 direction=delta.normalized;foreach(RaycastHit candidate in radius>0d?Physics.SphereCastAll(point,(float)radius,direction,(float)length,~0,QueryTriggerInteraction.Ignore):Physics.RaycastAll(point,direction,(float)length,~0,QueryTriggerInteraction.Ignore)){if(Ignore(candidate.collider,ignoredSource,ignoredTarget))continue;double fraction=Math.Max(0d,Math.Min(1d,candidate.distance/length));if(fraction<=exactFraction){collided=true;exactFraction=fraction;}}}
            // Voxels are swept only up to the nearest physics hit, so the voxel fraction scales
            // that shorter segment; for example, a physics hit at 0.5 and a voxel hit at 0.4 give
            // 0.2. An untestable body (exactBody 0) fails the trace unless a definite hit already
            // sits at fraction 0.
            AbilityVector exactEnd=new(start.X+dx*exactFraction,start.Y+dy*exactFraction,start.Z+dz*exactFraction);TimedProjectileSweep voxel=default;if(!_voxels.TrySweep(start,exactEnd,radius,out voxel)){_missingChunk=_voxels.MissingChunkOrigin;return false;}if(voxel.Collided){collided=true;exactFraction*=voxel.Fraction;}if(exactBody<=exactFraction&&(!collided||exactBody<exactFraction))return false;hit=new(collided,exactFraction);return true;
        }
        /// <summary>
        /// Every public query calls this first, which also marks the frame in which
        /// MissingChunkOrigin is valid.
        /// </summary>
        internal void ClearMissingChunk(){_missingChunk=null;_missingFrame=Time.frameCount;}
        /// <summary>
        /// Voxel chunk and placeholder colliders are skipped because the voxel sweep handles
        /// terrain.
        /// </summary>
        private static bool Ignore(Collider collider,Collider source,Collider target)=>collider==null||Related(collider,source)||Related(collider,target)||collider.GetComponentInParent<VoxelChunk>()||collider.GetComponentInParent<VoxelPlaceholder>();
        /// <summary>
        /// Returns true when the answer is known: a point outside the bounds is outside. For each
        /// axis, rays are cast toward the point from just beyond both faces. Hits from both sides
        /// mean inside, a hit from one side only is reported as outside, and if no axis gets a hit
        /// the result is unknown.
        /// </summary>
        private static bool TryContainsController(CharacterController controller,Vector3 point,out bool contains)
        {contains=false;Bounds bounds=controller.bounds;if(!bounds.Contains(point))return true;for(int axis=0;axis<3;axis++){Vector3 direction=Vector3.zero;direction[axis]=1;Vector3 low=point,high=point;low[axis]=bounds.min[axis]-1;high[axis]=bounds.max[axis]+1;bool left=controller.Raycast(new Ray(low,direction),out _,point[axis]-low[axis]+1e-5f),right=controller.Raycast(new Ray(high,-direction),out _,high[axis]-point[axis]+1e-5f);if(left&&right){contains=true;return true;}if(left!=right)return true;}return false;}
        /// <summary>
        /// Matches the body itself or any collider below it in the transform hierarchy.
        /// </summary>
        private static bool Related(Collider candidate,Collider body)=>body!=null&&(candidate==body||candidate.transform.IsChildOf(body.transform));
        private static Vector3 Vector(AbilityVector p)=>new((float)p.X,(float)p.Y,(float)p.Z);
        /// <summary>
        /// Coordinates must be finite and strictly within 32768 in magnitude on each axis.
        /// </summary>
        private static bool Valid(AbilityVector p)=>p.IsFinite&&Math.Abs(p.X)<32768d&&Math.Abs(p.Y)<32768d&&Math.Abs(p.Z)<32768d;
    }

    public static class IxdeZaViewDistance
    {
        /// <summary>
        /// Minimum horizontal distance used by the single-argument Apply, which never lowers an
        /// existing larger setting.
        /// </summary>
        public const int VisibleChunks = 8;
        public const int VerticalChunks = 6;
        public const float FogStart=.8f;
        public const float FogAmount=.85f;
        /// <summary>
        /// Indexed by distant-terrain level; 0 disables super chunks.
        /// </summary>
        public static readonly int[] DistantTerrainChunks={0,24,64};
        private const System.Reflection.BindingFlags Private=System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic;

        public static void Apply(VoxelPlayEnvironment environment)
        {
            if(environment==null)return;
            Apply(environment,Mathf.Max(environment.visibleChunksDistance,VisibleChunks));
        }

        public static void Apply(VoxelPlayEnvironment environment, int chunks)
        {
            if (environment == null || chunks < 1) return;
            int horizontal = chunks;
            // The vertical distance is only ever raised, to at least VerticalChunks.
            int vertical = Mathf.Max(environment.visibleChunksVerticalDistance, VerticalChunks);
            // The pool is grown before the distances are raised, so the new distances never exceed
            // the pool capacity.
            EnsureChunkPool(environment, PoolCapacity(horizontal, vertical));
            environment.visibleChunksVerticalDistance = vertical;
            environment.visibleChunksDistance = horizontal;
            environment.fogDistanceAuto=true;environment.fogFallOff=FogStart;environment.fogAmount=FogAmount;
            if (environment.initialized) environment.UpdateMaterialProperties();
        }

        public static void ApplyDistantTerrain(VoxelPlayEnvironment environment,int level)
        {
            if(environment==null)return;
            level=Mathf.Clamp(level,0,DistantTerrainChunks.Length-1);
            int chunks=DistantTerrainChunks[level];
            bool enabled=chunks>0;
            // Skips the work when the settings already match; when super chunks are disabled, only
            // the enabled flag needs to match.
            if(environment.enableSuperChunks==enabled&&(!enabled||(environment.superChunksExtension==chunks&&environment.enableSuperChunkTrees==level>=2)))return;
            // Disabling keeps the previous extension so it can be restored later.
            environment.superChunksExtension=enabled?chunks:environment.superChunksExtension;
            environment.superChunksQuality=level>=2?SuperChunksQuality.High:SuperChunksQuality.Low;
            environment.enableSuperChunkTrees=level>=2;
            environment.superChunksCastShadows=false;
            environment.superChunksReceiveShadows=true;
            environment.enableSuperChunks=enabled;
            if(environment.initialized)environment.UpdateMaterialProperties();
        }

        public static int PoolCapacity(int horizontal, int vertical)
        {
            // Worked example: horizontal 8 and vertical 6 give side 19 and 361 × 13 = 4693 chunks,
            // plus a quarter (1173), for a capacity of 5866.
            int side = 2 * (horizontal + 1) + 1;
            int needed = side * side * (2 * vertical + 1);
            return needed + needed / 4;
        }

        /// <summary>Grows VoxelPlay's prewarmed pool while preserving loaded chunks.</summary>
        public static void EnsureChunkPool(VoxelPlayEnvironment environment, int capacity)
        {
            if (environment == null || capacity <= 0) return;
            var pool = typeof(VoxelPlayEnvironment).GetField("chunksPool", Private);
            var pooled = pool == null ? null : pool.GetValue(environment) as VoxelChunk[];
            // Without a reachable pool array, only maxChunks is raised; it is never lowered here.
            if (pooled == null) { if (environment.maxChunks < capacity) environment.maxChunks = capacity; return; }
            // A pool that is already large enough sets maxChunks to the pool length, which may
            // lower it.
            if (pooled.Length >= capacity) { environment.maxChunks = pooled.Length; return; }
            var index = typeof(VoxelPlayEnvironment).GetField("chunksPoolCurrentIndex", Private);
            var load = typeof(VoxelPlayEnvironment).GetField("chunksPoolLoadIndex", Private);
            var fetch = typeof(VoxelPlayEnvironment).GetField("chunksPoolFetchNew", Private);
            // If any private index field is missing, the pool and maxChunks are left untouched.
            if (index == null || load == null || fetch == null) return;
            var expanded = new VoxelChunk[capacity];
            Array.Copy(pooled, expanded, pooled.Length);
            int loading = (int)load.GetValue(environment);
            // The current index is set to one before the load index, and chunksPoolFetchNew is set
            // to true, before the larger array replaces the old one.
            index.SetValue(environment, loading - 1);
            fetch.SetValue(environment, true);
            pool.SetValue(environment, expanded);
            environment.maxChunks = capacity;
        }
    }
}
