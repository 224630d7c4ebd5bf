// Stand-in for UnityEngine.Material's texture scale and offset reads (the values SetTextureScale/SetTextureOffset kept).
namespace UnityEngine
{
    public partial class Material
    {
        public Vector2 GetTextureScale(string name) => Get(Shader.PropertyToID(name + "_ST_scale"), Vector2.one);

        public Vector2 GetTextureOffset(string name) => Get(Shader.PropertyToID(name + "_ST_offset"), Vector2.zero);
    }
}
