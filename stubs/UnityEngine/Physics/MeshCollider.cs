// Stand-in for UnityEngine.MeshCollider (a mesh shape): a ray meets its mesh's triangles, front faces
// only unless Physics.queriesHitBackfaces; the physics ray queries test its bounds first.
namespace UnityEngine
{
    public partial class MeshCollider : Collider
    {
        Mesh m_SharedMesh;
        System.Func<Mesh> m_MeshSource;

        public Mesh sharedMesh
        {
            get
            {
                System.Func<Mesh> source = m_MeshSource;
                m_MeshSource = null;
                if (source != null) m_SharedMesh = source();
                return m_SharedMesh;
            }
            set { m_MeshSource = null; m_SharedMesh = value; }
        }

        Bounds m_SourceBounds;

        /// <summary>Not a Unity member: the mesh is made by source when it is next read (a Voxel Play
        /// chunk's collider, made anew after each render of the chunk); till then the collider's bounds
        /// are `within` (in the mesh's space), so a ray that passes by does not make it.</summary>
        public void SetMeshSource(System.Func<Mesh> source, Bounds within) { m_MeshSource = source; m_SourceBounds = within; }
        public bool convex { get; set; }
        /// <summary>Not a Unity member: a Voxel Play chunk's collider, which the physics meets through
        /// Physics.staticGeometryOverlap, so the queries over colliders leave it out, but for the ray
        /// queries, which meet its triangles.</summary>
        public bool staticGeometry { get; set; }

        public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            if (!enabled || sharedMesh == null) return false;
            // The ray in the mesh's space, its parameter still the world distance.
            Vector3 o = transform.InverseTransformPoint(ray.origin), d = transform.InverseTransformVector(ray.direction);
            Vector3[] v = sharedMesh.vertices; int[] t = sharedMesh.triangles;
            float best = maxDistance; int found = -1;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 a = v[t[i]], e1 = v[t[i + 1]] - a, e2 = v[t[i + 2]] - a;
                if (!Physics.queriesHitBackfaces && Vector3.Dot(Vector3.Cross(e1, e2), d) >= 0f) continue;
                Vector3 p = Vector3.Cross(d, e2); float det = Vector3.Dot(e1, p);
                if (Mathf.Abs(det) < 1e-9f) continue;
                Vector3 s = o - a; float u = Vector3.Dot(s, p) / det;
                Vector3 q = Vector3.Cross(s, e1); float w = Vector3.Dot(d, q) / det;
                float at = Vector3.Dot(e2, q) / det;
                if (u < 0f || w < 0f || u + w > 1f || at < 0f || at > best) continue;
                best = at; found = i;
            }
            if (found < 0) return false;
            Vector3 normal = Vector3.Cross(v[t[found + 1]] - v[t[found]], v[t[found + 2]] - v[t[found]]);
            hitInfo = new RaycastHit { point = ray.GetPoint(best), normal = transform.TransformDirection(normal).normalized, distance = best, collider = this };
            return true;
        }

        public override Bounds bounds
        {
            get
            {
                Bounds local = m_MeshSource != null ? m_SourceBounds : sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
                return new Bounds(transform.TransformPoint(local.center), Vector3.Scale(local.size, transform.lossyScale));
            }
        }
    }
}
