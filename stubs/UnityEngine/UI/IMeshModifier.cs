// Stand-in for UnityEngine.UI.IMeshModifier (changes the mesh a graphic builds).
namespace UnityEngine.UI
{
    public partial interface IMeshModifier
    {
        void ModifyMesh(Mesh mesh);
        void ModifyMesh(VertexHelper verts);
    }
}
