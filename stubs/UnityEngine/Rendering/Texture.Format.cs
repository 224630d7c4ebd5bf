// Stand-in for UnityEngine.Texture's shape, pixel format and third wrap axis (the stand-in's textures hold sRGB 8-bit RGBA pixels).
namespace UnityEngine
{
    public partial class Texture
    {
        public virtual Rendering.TextureDimension dimension
        {
            get
            {
                if (this is Texture3D) return Rendering.TextureDimension.Tex3D;
                if (this is Texture2DArray) return Rendering.TextureDimension.Tex2DArray;
                if (this is CubemapArray) return Rendering.TextureDimension.CubeArray;
                return Rendering.TextureDimension.Tex2D;
            }
        }

        public virtual Experimental.Rendering.GraphicsFormat graphicsFormat => Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB;

        public TextureWrapMode wrapModeW { get => wrapMode; set => wrapMode = value; }
    }
}
