// Stand-in for UnityEngine.MeshCollider.cookingOptions (how the collider's mesh is prepared; kept as a value).
namespace UnityEngine
{
    public partial class MeshCollider
    {
        public MeshColliderCookingOptions cookingOptions { get; set; } =
            MeshColliderCookingOptions.CookForFasterSimulation | MeshColliderCookingOptions.EnableMeshCleaning |
            MeshColliderCookingOptions.WeldColocatedVertices | MeshColliderCookingOptions.UseFastMidphase;
    }
}
