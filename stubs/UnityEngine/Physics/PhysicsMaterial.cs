// Stand-in for UnityEngine.PhysicsMaterial (friction and bounce of a collider; no physics is simulated).
namespace UnityEngine
{
    public partial class PhysicsMaterial : Object
    {
    }
}
