// Stand-in for UnityEngine.CubemapArray (an array of cubemaps; only its size is kept, nothing reaches a GPU).
using System;

namespace UnityEngine
{
    public sealed partial class CubemapArray : Texture
    {
        public CubemapArray(int faceSize, int cubemapCount, TextureFormat textureFormat, bool mipChain)
        {
            m_Width = m_Height = Math.Max(1, faceSize);
            this.cubemapCount = Math.Max(1, cubemapCount);
        }

        public int cubemapCount { get; }
    }
}
