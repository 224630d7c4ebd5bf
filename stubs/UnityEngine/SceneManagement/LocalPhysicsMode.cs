// Stand-in for UnityEngine.SceneManagement.LocalPhysicsMode (physics scene of a created scene).
namespace UnityEngine.SceneManagement
{
    public enum LocalPhysicsMode
    {
        None = 0,
        Physics2D = 1,
        Physics3D = 2,
    }
}
