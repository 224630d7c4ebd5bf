// Stand-in for UnityEngine.Physics: queries over the scene's colliders, each taken as its world bounds
// (an axis-aligned box); sweeps widen the boxes by the swept shape. No bodies are simulated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool queriesHitBackfaces { get; set; }
        public static bool autoSyncTransforms { get; set; }
        public static bool autoSimulation { get; set; } = true;
        public static float defaultContactOffset { get; set; } = 0.01f;

        /// <summary>
        /// Both do nothing here; in Unity, Simulate advances the physics scene by step and
        /// SyncTransforms pushes transform changes to the physics engine.
        /// </summary>
        public static void SyncTransforms() { }
        public static void Simulate(float step) { }

        static bool Accepts(Collider c, int layerMask, QueryTriggerInteraction q, bool rays)
        {
            // Static-geometry mesh colliders pass only for bare rays, so overlaps, sphere, capsule
            // and box casts, and therefore CharacterController.Move, never see them; Unity
            // includes mesh colliders in all these queries.
            if (!c.enabled || !c.gameObject.activeInHierarchy || !rays && c is MeshCollider m && m.staticGeometry) return false;
            if ((layerMask & (1 << c.gameObject.layer)) == 0) return false;
            if (c.isTrigger)
            {
                bool hit = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
                if (!hit) return false;
            }
            return true;
        }

        static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction q, bool rays = false)
        {
            foreach (Object o in EngineLoop.EnumerateLiveObjects(typeof(Collider), false))
            {
                var c = (Collider)o;
                if (Accepts(c, layerMask, q, rays)) yield return c;
            }
        }

        internal static Vector3 FaceNormal(Bounds b, Vector3 p)
        {
            Vector3 d = p - b.center, e = b.extents;
            float bx = e.x > 0f ? Mathf.Abs(d.x) / e.x : 0f;
            float by = e.y > 0f ? Mathf.Abs(d.y) / e.y : 0f;
            float bz = e.z > 0f ? Mathf.Abs(d.z) / e.z : 0f;
            if (bx >= by && bx >= bz) return new Vector3(Mathf.Sign(d.x), 0f, 0f);
            if (by >= bz) return new Vector3(0f, Mathf.Sign(d.y), 0f);
            return new Vector3(0f, 0f, Mathf.Sign(d.z));
        }

        // Casts a ray against every collider's bounds widened by `widen`; hits sorted by distance. A bare
        // ray (no widening) also meets the chunk colliders, by their triangles where it passes their bounds.
        static List<RaycastHit> Sweep(Vector3 origin, Vector3 direction, float maxDistance, Vector3 widen, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return hits;
            var ray = new Ray(origin, direction);
            foreach (Collider c in Colliders(layerMask, q, widen == Vector3.zero))
            {
                Bounds b = c.bounds;
                b.Expand(widen * 2f);
                if (c is MeshCollider m && m.staticGeometry)
                {
                    if (b.IntersectRay(ray, out float near) && near <= maxDistance && m.Raycast(ray, out RaycastHit hit, maxDistance)) hits.Add(hit);
                    continue;
                }
                if (b.Contains(origin)) continue;
                if (!b.IntersectRay(ray, out float d) || d > maxDistance) continue;
                Vector3 p = ray.GetPoint(d);
                hits.Add(new RaycastHit { point = p, normal = FaceNormal(b, p), distance = d, collider = c });
            }
            // Results come sorted nearest first, so RaycastAll and the NonAlloc calls keep the
            // nearest hits; Unity makes no promise about the order of these arrays.
            hits.Sort((a, b2) => a.distance.CompareTo(b2.distance));
            return hits;
        }

        static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        static int Fill(List<Collider> found, Collider[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        // ---- rays ----

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Sweep(origin, direction, maxDistance, Vector3.zero, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Sweep(origin, direction, maxDistance, Vector3.zero, layerMask, queryTriggerInteraction).ToArray();

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Sweep(ray.origin, ray.direction, maxDistance, Vector3.zero, layerMask, queryTriggerInteraction), results);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Sweep(origin, direction, maxDistance, Vector3.zero, layerMask, queryTriggerInteraction), results);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out _, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        // ---- sweeps ----

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Sweep(origin, direction, maxDistance, Vector3.one * radius, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Sweep(origin, direction, maxDistance, Vector3.one * radius, layerMask, queryTriggerInteraction).ToArray();

        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCastAll(ray.origin, radius, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Sweep(origin, direction, maxDistance, Vector3.one * radius, layerMask, queryTriggerInteraction), results);

        static Vector3 CapsuleWiden(Vector3 point1, Vector3 point2, float radius)
        {
            Vector3 half = (point2 - point1) * 0.5f;
            return new Vector3(Mathf.Abs(half.x) + radius, Mathf.Abs(half.y) + radius, Mathf.Abs(half.z) + radius);
        }

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Sweep((point1 + point2) * 0.5f, direction, maxDistance, CapsuleWiden(point1, point2, radius), layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CapsuleCast(point1, point2, radius, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Sweep((point1 + point2) * 0.5f, direction, maxDistance, CapsuleWiden(point1, point2, radius), layerMask, queryTriggerInteraction).ToArray();

        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Sweep((point1 + point2) * 0.5f, direction, maxDistance, CapsuleWiden(point1, point2, radius), layerMask, queryTriggerInteraction), results);

        /// <summary>
        /// orientation is ignored, so the box sweeps axis-aligned, unlike Unity, which rotates it.
        /// </summary>
        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hitInfo, Quaternion orientation, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Sweep(center, direction, maxDistance, halfExtents, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        // ---- overlaps ----

        static List<Collider> Overlapping(Func<Bounds, bool> touches, int layerMask, QueryTriggerInteraction q)
        {
            var found = new List<Collider>();
            foreach (Collider c in Colliders(layerMask, q))
                if (touches(c.bounds)) found.Add(c);
            return found;
        }

        static Func<Bounds, bool> Sphere(Vector3 position, float radius) => b => b.SqrDistance(position) <= radius * radius;

        static Func<Bounds, bool> Capsule(Vector3 point0, Vector3 point1, float radius)
        {
            return b =>
            {
                // Nearest point of the segment to the box, sampled along the segment.
                for (int i = 0; i <= 8; i++)
                {
                    // With only nine samples, a thin box between two samples can be missed, where
                    // Unity's test is exact: a segment 8 long with radius 0.1 is sampled every 1
                    // unit, so a box 0.5 from the nearest samples lies beyond 0.1 of all of them.
                    Vector3 p = Vector3.Lerp(point0, point1, i / 8f);
                    if (b.SqrDistance(p) <= radius * radius) return true;
                }
                return false;
            };
        }

        static Func<Bounds, bool> Box(Vector3 center, Vector3 halfExtents) => b => b.Intersects(new Bounds(center, halfExtents * 2f));

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlapping(Sphere(position, radius), layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Overlapping(Sphere(position, radius), layerMask, queryTriggerInteraction), results);

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlapping(Capsule(point0, point1, radius), layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Overlapping(Capsule(point0, point1, radius), layerMask, queryTriggerInteraction), results);

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents)
            => OverlapBox(center, halfExtents, Quaternion.identity, AllLayers, QueryTriggerInteraction.UseGlobal);

        /// <summary>
        /// orientation is ignored here and in OverlapBoxNonAlloc and CheckBox, so the box is tested
        /// axis-aligned; Unity rotates it.
        /// </summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlapping(Box(center, halfExtents), layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Overlapping(Box(center, halfExtents), mask, queryTriggerInteraction), results);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlapping(Sphere(position, radius), layerMask, queryTriggerInteraction).Count > 0;

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlapping(Capsule(start, end, radius), layerMask, queryTriggerInteraction).Count > 0;

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layermask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlapping(Box(center, halfExtents), layermask, queryTriggerInteraction).Count > 0;

        /// <summary>
        /// These are no-ops, and GetIgnoreLayerCollision always returns false, whereas Unity
        /// records these settings and reports the layer pair's setting back.
        /// </summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true) { }
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true) { }
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => false;
    }
}
