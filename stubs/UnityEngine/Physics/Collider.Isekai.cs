// Stand-in for UnityEngine.Collider: the physics material a collider shares (copied onto the Isekai creature proxies).
namespace UnityEngine
{
    public partial class Collider
    {
        public PhysicsMaterial sharedMaterial { get; set; }
    }
}
