// Stand-in for UnityEngine.PhysicsScene queries: the stand-in keeps one physics world, so a scene's
// queries hand on to Physics' non-allocating ones.
namespace UnityEngine
{
    public partial struct PhysicsScene
    {
        /// <summary>
        /// Every PhysicsScene value queries the one global Physics world in this stub. In Unity,
        /// each query runs only against that scene's own physics.
        /// </summary>
        public int OverlapSphere(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Physics.OverlapSphereNonAlloc(position, radius, results, layerMask, queryTriggerInteraction);

        public int OverlapBox(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Physics.OverlapBoxNonAlloc(center, halfExtents, results, orientation, layerMask, queryTriggerInteraction);

        public int Raycast(Vector3 origin, Vector3 direction, RaycastHit[] raycastHits, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Physics.RaycastNonAlloc(origin, direction, raycastHits, maxDistance, layerMask, queryTriggerInteraction);

        public int SphereCast(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Physics.SphereCastNonAlloc(origin, radius, direction, results, maxDistance, layerMask, queryTriggerInteraction);
    }
}
