// Stand-in for UnityEngine.Rendering.TextureParameter (a texture setting of a volume).
namespace UnityEngine.Rendering
{
    public partial class TextureParameter : VolumeParameter<Texture>
    {
        public TextureParameter(Texture value, bool overrideState = false) : base(value, overrideState) { }
    }
}
