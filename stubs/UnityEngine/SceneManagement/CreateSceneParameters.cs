// Stand-in for UnityEngine.SceneManagement.CreateSceneParameters.
namespace UnityEngine.SceneManagement
{
    public partial struct CreateSceneParameters
    {
        public LocalPhysicsMode localPhysicsMode;
        public CreateSceneParameters(LocalPhysicsMode physicsMode) { localPhysicsMode = physicsMode; }
    }
}
