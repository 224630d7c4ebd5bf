// Stand-in for UnityEngine.Collider.Raycast: a ray against this collider alone (its bounds, as the
// stand-in's physics uses); a ray that starts inside it does not hit it.
namespace UnityEngine
{
    public partial class Collider
    {
        public virtual bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            Bounds b = bounds;
            if (!enabled || b.Contains(ray.origin)) return false;
            if (!b.IntersectRay(ray, out float distance) || distance > maxDistance) return false;
            Vector3 point = ray.GetPoint(distance);
            hitInfo = new RaycastHit { point = point, normal = Physics.FaceNormal(b, point), distance = distance, collider = this };
            return true;
        }
    }
}
