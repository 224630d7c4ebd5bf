// Stand-in for UnityEngine.PhysicsScene (the physics world of a scene; nothing is simulated).
namespace UnityEngine
{
    public partial struct PhysicsScene
    {
        public bool IsValid() => true;
        public void Simulate(float step) { }
    }
}
