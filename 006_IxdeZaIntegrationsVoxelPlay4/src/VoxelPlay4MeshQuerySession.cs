/*
 * Runs ray and swept-sphere queries of a moving point against one captured mesh, which sits alone
 * in a private scene with its own 3D physics so nothing else in the world can be hit. TrySweep
 * creates that scene lazily through EnsureScene and finds or builds a collision mesh in a small
 * least-recently-used cache. It then rebuilds the captured transform chain under an anchor, puts
 * the mesh on a collider at the last link and queries the scene's physics, reporting a hit with a
 * time fraction from 0 to 1. The session owns the meshes, nodes and scene and frees them in
 * Dispose, after which every sweep returns false.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public sealed class VoxelPlay4MeshQuerySession : IDisposable
    {
        /// <summary>
        /// Upper bound on cached collision meshes; once it is reached, the least recently used mesh
        /// is destroyed before a new one is built.
        /// </summary>
        public const int MaximumCachedMeshes=16;
        /// <summary>
        /// Ordered oldest first: a cache hit moves its entry to the end, and eviction removes index
        /// 0.
        /// </summary>
        private readonly List<(VoxelPlay4MeshGeometry geometry,Mesh mesh)>
            _cache=new List<(VoxelPlay4MeshGeometry,Mesh)>();
        /// <summary>
        /// One-slot buffers for the non-allocating overlap and cast queries; only whether anything
        /// was hit, and the first hit, are used.
        /// </summary>
        private readonly Collider[] _overlap=new Collider[1];
        private readonly RaycastHit[] _hits=new RaycastHit[1];
        /// <summary>
        /// Reused transform chain in which each node is parented to the one before, so node i
        /// composes poses 0 through i; it only grows, and it is cleared when the scene is rebuilt.
        /// </summary>
        private readonly List<Transform> _nodes=new List<Transform>();
        private Transform _anchor;
        private Scene _scene;
        private MeshCollider _collider;
        private bool _disposed;

        public int CachedMeshCount => _cache.Count;

        /// <summary>
        /// Returns false when the query cannot run: the session is disposed, the game is not
        /// playing, the input is bad or the mesh is empty. True means hit holds a result. Radius
        /// must lie in [0,1], and 0 selects a ray instead of a sphere.
        /// </summary>
        public bool TrySweep(VoxelPlay4MeshGeometry shape,Vector3 start,Vector3 end,
            double radius,out TimedProjectileSweep hit,Pose? placement=null)
        {
            hit=default(TimedProjectileSweep);
            // NaN is tested on its own because both range comparisons are false for NaN.
            if(_disposed||!Application.isPlaying||shape==null||
                double.IsNaN(radius)||radius<0||radius>1||!Finite(start)||
                !Finite(end))return false;
            Pose pose=placement??new Pose(Vector3.zero,Quaternion.identity);
            if(!Finite(pose.position)||!ValidRotation(pose.rotation))return false;
            EnsureScene();
            // Detaches the previous collider first, so a mesh evicted below is never destroyed
            // while still assigned, and a collider left on a deeper node by a longer earlier chain
            // no longer takes part in queries.
            if(_collider!=null){_collider.sharedMesh=null;_collider.enabled=false;}
            int cached=-1;
            for(int i=0;i<_cache.Count;i++)
                if(_cache[i].geometry.SameMesh(shape)){cached=i;break;}
            Mesh mesh;
            if(cached>=0)
            {
                (VoxelPlay4MeshGeometry geometry,Mesh snapshot)=_cache[cached];
                // Re-appending the entry marks it as most recently used.
                mesh=snapshot;_cache.RemoveAt(cached);_cache.Add((geometry,snapshot));
            }
            else
            {
                // Evict before allocating so at most sixteen private
                // snapshots are retained.
                if(_cache.Count==MaximumCachedMeshes)
                {
                    UnityEngine.Object.DestroyImmediate(_cache[0].mesh);
                    _cache.RemoveAt(0);
                }
                mesh=new Mesh
                {
                    name="IxdeZa isolated collision snapshot",
                    hideFlags=HideFlags.HideAndDontSave
                };
                // Vertices are set before triangles because Unity rejects indices that point past
                // the current vertex count.
                mesh.vertices=shape.Vertices;
                mesh.triangles=shape.Indices;
                _cache.Add((shape,mesh));
            }
            _anchor.SetPositionAndRotation(pose.position,pose.rotation);
            // shape.Poses must hold at least one entry, because the last one carries the collider.
            for(int i=0;i<shape.Poses.Length;i++)
            {
                if(i==_nodes.Count)
                {
                    Transform node=new GameObject(
                        "Captured mesh transform").transform;
                    // The first node hangs from the anchor, which places the chain in the query
                    // scene; each later node hangs from the one before it.
                    node.SetParent(i==0?_anchor:_nodes[i-1],false);
                    _nodes.Add(node);
                }
                VoxelPlay4MeshGeometry.LocalPose local=shape.Poses[i];
                _nodes[i].localPosition=local.Position;
                _nodes[i].localRotation=local.Rotation;
                _nodes[i].localScale=local.Scale;
            }
            Transform body=_nodes[shape.Poses.Length-1];
            _collider=body.GetComponent<MeshCollider>();
            if(_collider==null)
            {
                body.name="Mesh query body";
                _collider=body.gameObject.AddComponent<MeshCollider>();
            }
            _collider.enabled=true;
            _collider.convex=shape.Convex;
            _collider.cookingOptions=shape.Cooking;
            _collider.sharedMesh=mesh;
            // Pushes the transform changes made above to the physics engine; without this the
            // queries could see the previous pose.
            Physics.SyncTransforms();
            // A zero-size bound means the mesh has no extent, so there is nothing to hit.
            if(_collider.bounds.size.sqrMagnitude==0)return false;
            PhysicsScene physics=_scene.GetPhysicsScene();
            // Starting inside or touching the mesh counts as a hit at time 0, because the casts
            // below do not report colliders that already overlap their origin.
            if(physics.OverlapSphere(start,(float)radius,_overlap,-1,
                QueryTriggerInteraction.Ignore)>0)
            {
                hit=new TimedProjectileSweep(true,0);
                return true;
            }
            Vector3 delta=end-start;
            float distance=delta.magnitude;
            // No movement and no overlap means there is no hit over the whole interval.
            if(distance==0)
            {
                hit=new TimedProjectileSweep(false,1);
                return true;
            }
            Vector3 direction=delta/distance;
            bool occurred=radius==0
                ?physics.Raycast(start,direction,_hits,distance,-1,
                    QueryTriggerInteraction.Ignore)>0
                :physics.SphereCast(start,(float)radius,direction,_hits,distance,
                    -1,QueryTriggerInteraction.Ignore)>0;
            // Read even when nothing was hit; in that case the value is ignored.
            RaycastHit first=_hits[0];
            // Clamp so a grazed collider never escapes the requested
            // simulation interval.
            hit=new TimedProjectileSweep(occurred,occurred?Math.Max(0,
                Math.Min(1,first.distance/distance)):1);
            return true;
        }

        /// <summary>
        /// Reuses the current scene while it is loaded and its anchor still exists. Otherwise it
        /// unloads any stale scene, drops the meshes and nodes that belonged to it, and builds a
        /// new scene with a unique name and local 3D physics, so its colliders stay apart from the
        /// default physics scene.
        /// </summary>
        private void EnsureScene()
        {
            if(_scene.IsValid()&&_scene.isLoaded&&_anchor!=null)return;
            if(_scene.IsValid()&&_scene.isLoaded)
                SceneManager.UnloadSceneAsync(_scene);
            ClearMeshes();_nodes.Clear();
            _collider=null;
            _scene=SceneManager.CreateScene("IxdeZa mesh query "+
                Guid.NewGuid().ToString("N"),new CreateSceneParameters(
                    LocalPhysicsMode.Physics3D));
            GameObject anchor=new GameObject(
                "IxdeZa isolated mesh collider")
            {
                hideFlags=HideFlags.HideInHierarchy
            };
            SceneManager.MoveGameObjectToScene(anchor,_scene);
            _anchor=anchor.transform;
        }

        /// <summary>
        /// Repeat calls do nothing. Destroying the anchor also destroys the node chain and its
        /// collider, and the scene is unloaded only in play mode.
        /// </summary>
        public void Dispose()
        {
            if(_disposed)return;
            _disposed=true;
            if(_anchor!=null)UnityEngine.Object.DestroyImmediate(_anchor.gameObject);
            _nodes.Clear();
            _collider=null;_anchor=null;_overlap[0]=null;_hits[0]=default(RaycastHit);
            ClearMeshes();
            if(Application.isPlaying&&_scene.IsValid()&&_scene.isLoaded)
                SceneManager.UnloadSceneAsync(_scene);
        }

        /// <summary>
        /// Destroys each cached mesh that still exists, then empties the cache.
        /// </summary>
        private void ClearMeshes()
        {
            foreach((VoxelPlay4MeshGeometry geometry,Mesh mesh) in _cache)
                if(mesh!=null)UnityEngine.Object.DestroyImmediate(mesh);
            _cache.Clear();
        }
        private static bool Finite(Vector3 value)
        {
            return !float.IsNaN(value.x)&&!float.IsInfinity(value.x)&&
                !float.IsNaN(value.y)&&!float.IsInfinity(value.y)&&
                !float.IsNaN(value.z)&&!float.IsInfinity(value.z);
        }

        /// <summary>
        /// Accepts rotations whose squared length lies within 0.001 of 1; the identity gives
        /// exactly 1, while a zero quaternion gives 0 and is rejected.
        /// </summary>
        private static bool ValidRotation(Quaternion value)
        {
            double norm=(double)value.x*value.x+(double)value.y*value.y+
                (double)value.z*value.z+(double)value.w*value.w;
            return norm>.999&&norm<1.001;
        }
    }
}
