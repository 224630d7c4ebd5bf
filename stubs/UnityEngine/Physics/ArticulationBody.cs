// Stand-in for UnityEngine.ArticulationBody (a body in a physics articulation); the stand-in simulates none.
namespace UnityEngine
{
    public partial class ArticulationBody : Behaviour
    {
    }
}
