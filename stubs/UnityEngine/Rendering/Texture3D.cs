// Stand-in for UnityEngine.Texture3D (a volume texture; only its size is kept, nothing reaches a GPU).
using System;

namespace UnityEngine
{
    public sealed partial class Texture3D : Texture
    {
        public Texture3D(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
        {
            m_Width = Math.Max(1, width);
            m_Height = Math.Max(1, height);
            this.depth = Math.Max(1, depth);
        }

        public int depth { get; }
    }
}
