/*
 * Finds requested solid voxels near a point that have an open face and standable ground close by,
 * spreading the scan over several calls. The constructor validates its inputs and takes a snapshot
 * of up to 256 loaded chunks around the origin, ordered near to far. Step walks their cells within
 * a per-call budget and resumes from a saved chunk and cell cursor. Candidates can be read at any
 * time, but they are final only once IsComplete is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using U=UnityEngine;
using VoxelPlay;
using V=IxdeZa.Core.Simulation.AbilityVector;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>Bounded candidate search over already configured solid resource voxels.</summary>
    public sealed class VoxelPlay4ResourceSearch
    {
        private readonly VoxelPlayEnvironment _environment;
        private readonly VoxelPlay4Backend _backend;
        private readonly HashSet<IxdeZa.Core.Kernel.ContentHandle> _voxels;
        private readonly V _origin;
        private readonly double _radius;
        private readonly List<VoxelPlay4ResourceCandidate> _candidates=new List<VoxelPlay4ResourceCandidate>();
        private readonly VoxelChunk[] _chunks;
        /// <summary>
        /// _chunk and _index form the resume cursor and persist between Step calls. The other
        /// counters and _matchCount only feed the completion log.
        /// </summary>
        private int _chunk, _index, _matchCount;
        private int _exposedFails, _supportFails;

        private static readonly Vector3d[] Directions = new Vector3d[]
        {
            new Vector3d(1, 0, 0), new Vector3d(-1, 0, 0),
            new Vector3d(0, 1, 0), new Vector3d(0, -1, 0),
            new Vector3d(0, 0, 1), new Vector3d(0, 0, -1)
        };

        public bool IsComplete { get; private set; }
        public int CellsExamined { get; private set; }
        /// <summary>
        /// Sorted again on every read by squared distance to the origin, then by Y, X and Z, so
        /// equal-distance candidates keep a fixed order. Each read allocates a new array.
        /// </summary>
        public VoxelPlay4ResourceCandidate[] Candidates => _candidates.OrderBy(c=>Distance(c.Center,_origin)).ThenBy(c=>c.Center.Y).ThenBy(c=>c.Center.X).ThenBy(c=>c.Center.Z).ToArray();

        public VoxelPlay4ResourceSearch(VoxelPlayEnvironment environment,VoxelPlay4Backend backend,V origin,System.Collections.Generic.IEnumerable<IxdeZa.Core.Kernel.ContentHandle> voxels,double radius=160.0)
        {
            if(environment==null) throw new ArgumentNullException(nameof(environment));
            _environment=environment; _backend=backend??throw new ArgumentNullException(nameof(backend));
            // Each origin coordinate must be finite and strictly inside ±32750. The radius must be
            // between 1 and 256.
            if(!origin.IsFinite||Math.Abs(origin.X)>=32750.0||Math.Abs(origin.Y)>=32750.0||Math.Abs(origin.Z)>=32750.0)
                throw new ArgumentException("Supported finite search origin required.",nameof(origin));
            if(double.IsNaN(radius)||double.IsInfinity(radius)||radius<1.0||radius>256.0) throw new ArgumentOutOfRangeException(nameof(radius));
            _voxels=new HashSet<IxdeZa.Core.Kernel.ContentHandle>(voxels??throw new ArgumentNullException(nameof(voxels)));
            if(_voxels.Count==0||_voxels.Any(v=>!v.IsValid))throw new ArgumentException("Declared voxel handles required.");
            _origin=origin;_radius=radius;
            var chunks=new List<VoxelChunk>();
            // The query box is centred on the origin, 2·radius wide in X and Z but a fixed 256
            // tall. Listed chunks can extend past the radius, because cells are filtered one by
            // one in Step. Only chunks that pass Loaded are kept, sorted by squared distance from
            // position+8 to the origin with position as the tie-breaker, and cut at 256.
            _environment.GetChunks(new Boundsd(new Vector3d(origin.X,origin.Y,origin.Z),new Vector3d(radius*2.0,256.0,radius*2.0)),chunks,ChunkModifiedFilter.Anyone);
            _chunks=chunks.Where(Loaded)
                .OrderBy(c=>Distance(new V(c.position.x+8.0,c.position.y+8.0,c.position.z+8.0),origin))
                .ThenBy(c=>c.position.x).ThenBy(c=>c.position.y).ThenBy(c=>c.position.z)
                .Take(256).ToArray();
            U.Debug.Log("RESOURCE_SEARCH init origin="+origin+" voxels="+string.Join(",",_voxels)+" chunks="+_chunks.Length);
        }

        /// <summary>
        /// Examines up to <paramref name="budget"/> cells, nearest chunks first. A cell becomes a
        /// candidate when it holds one of the searched voxels within the radius, has an open face
        /// (Exposed) and ground to stand on nearby (HasNearbySupport). The search is complete once
        /// every chunk is scanned.
        /// </summary>
        public void Step(int budget)
        {
            if(IsComplete)return;
            if(budget<1)throw new ArgumentOutOfRangeException(nameof(budget));
            int examined=0;
            while(_chunk<_chunks.Length&&examined<budget)
            {
                VoxelChunk chunk=_chunks[_chunk];
                // A chunk unloaded after construction is skipped whole and uses no budget.
                if(!Loaded(chunk)){_chunk++;_index=0;continue;}
                // The chunk's position is its centre; its cells start 8 below it on each axis.
                int chunkX=(int)Math.Floor((chunk.position.x-8.0)/16.0),chunkY=(int)Math.Floor((chunk.position.y-8.0)/16.0),chunkZ=(int)Math.Floor((chunk.position.z-8.0)/16.0);
                // Every visited cell counts against the budget, empty or not. A call can therefore
                // stop mid-chunk, and the next call resumes at the same _index.
                for(;_index<chunk.voxels.Length&&examined<budget;_index++)
                {
                    examined++;CellsExamined++;
                    if(!chunk.voxels[_index].hasContent)continue;
                    // Local index x + 16·z + 256·y.
                    var p=new Vector3d(chunkX*16+_index%16+0.5,chunkY*16+_index/256+0.5,chunkZ*16+_index/16%16+0.5);
                    var center=new V(p.x,p.y,p.z);
                    // Distance returns a squared value, so it is compared with the squared radius.
                    if(Distance(center,_origin)>_radius*_radius)continue;
                    var address=new IxdeZa.Core.Kernel.VoxelAddress(new IxdeZa.Core.Kernel.ChunkCoord(chunkX,chunkY,chunkZ),_index);
                    // The content comes from the backend read, not from the chunk data. Failed
                    // reads, empty values and unrequested contents are dropped.
                    if(!_backend.TryRead(address,out IxdeZa.Core.World.VoxelValue value)||value.IsEmpty||!_voxels.Contains(value.Content))continue;
                    _matchCount++;
                    if(!Exposed(p)){_exposedFails++;continue;}
                    if(!HasNearbySupport(p)){_supportFails++;continue;}
                    _candidates.Add(new VoxelPlay4ResourceCandidate(address,value.Content,center));
                }
                // The cursor advances only past a chunk's last cell, so a budget that ran out
                // mid-chunk leaves the cursor in place.
                if(_index>=chunk.voxels.Length){_chunk++;_index=0;}
            }
            // IsComplete stays false while any snapshot chunk remains unscanned.
            if(_chunk<_chunks.Length)return;
            IsComplete=true;
            U.Debug.Log("RESOURCE_SEARCH complete examined="+CellsExamined+" matches="+_matchCount+" exposedFails="+_exposedFails+" supportFails="+_supportFails+" candidates="+_candidates.Count);
        }

        /// <summary>
        /// Probes six layers, from 4 below the cell to 1 above it, over the 12 columns with x²+z² ≤
        /// 4 excluding the cell's own column, for at most 72 probes. The first loaded solid voxel
        /// whose two cells above are passable returns true.
        /// </summary>
        private bool HasNearbySupport(Vector3d p)
        {
            for(int y=-4;y<=1;y++)
            {
                for(int x=-2;x<=2;x++)
                {
                    for(int z=-2;z<=2;z++)
                    {
                        int h=x*x+z*z;
                        if(h<=4 && (x!=0||z!=0))
                        {
                            Vector3d qq=new Vector3d(p.x+x,p.y+y,p.z+z);
                            VoxelChunk cc;int ci;
                            if(_environment.GetVoxelIndex(qq,out cc,out ci,false)&&Loaded(cc)&&cc.voxels[ci].hasContent&&cc.voxels[ci].isSolid)
                            {
                                Vector3d a=qq+new Vector3d(0f,1f,0f),b=qq+new Vector3d(0f,2f,0f);
                                if(IsPassable(a)&&IsPassable(b))return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        private bool IsPassable(Vector3d pos)
        {
            VoxelChunk chunk;int idx;
            // A position that cannot be resolved, or that lies in an unpopulated chunk, counts as
            // passable.
            if(!_environment.GetVoxelIndex(pos,out chunk,out idx,false)||chunk==null||!chunk.isPopulated||chunk.voxels==null)return true;
            return !chunk.voxels[idx].hasContent||!chunk.voxels[idx].isSolid;
        }

        /// <summary>
        /// Only face neighbours in populated chunks can open the cell. This is the opposite of
        /// IsPassable's treatment of unpopulated chunks. For an open neighbour, a 64-unit voxel ray
        /// cast upward makes the cell exposed if it hits nothing, or hits a typeless or non-solid
        /// voxel, or one whose type name contains Cloud, Leaves or Bark. Any other cover moves on
        /// to the next face.
        /// </summary>
        private bool Exposed(Vector3d p)
        {
            foreach(Vector3d d in Directions)
            {
                Vector3d q=p+d;VoxelChunk c;int i;
                if(_environment.GetVoxelIndex(q,out c,out i,false)&&c!=null&&c.isPopulated&&c.voxels!=null&&
                    (!c.voxels[i].hasContent||!c.voxels[i].isSolid))
                {
                    VoxelHitInfo hit=default(VoxelHitInfo);
                    if(!_environment.RayCast(q,Vector3d.up,ref hit,64f,0,ColliderTypes.OnlyVoxels))return true;
                    if(hit.voxel.type==null||!hit.voxel.type.isSolid||
                        hit.voxel.type.name.Contains("Cloud")||hit.voxel.type.name.Contains("Leaves")||hit.voxel.type.name.Contains("Bark"))return true;
                }
            }
            return false;
        }

        private static bool Loaded(VoxelChunk chunk)
        {
            // Also requires a collider mesh, so chunks whose mesh is not yet built are excluded
            // even when their voxels are populated.
            return chunk!=null&&chunk.isPopulated&&chunk.hasColliderMesh&&chunk.voxels!=null;
        }

        private static double Distance(V a,V b)
        {
            return (a.X-b.X)*(a.X-b.X)+(a.Y-b.Y)*(a.Y-b.Y)+(a.Z-b.Z)*(a.Z-b.Z);
        }
    }
}
