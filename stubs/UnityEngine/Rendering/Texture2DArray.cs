// Stand-in for UnityEngine.Texture2DArray: slices of CPU pixels; nothing reaches a GPU.
using System;

namespace UnityEngine
{
    public sealed partial class Texture2DArray : Texture
    {
        Color32[][] m_Slices;
        bool m_Readable = true;

        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain) : this(width, height, depth, textureFormat, mipChain, false) { }

        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_Width = Math.Max(1, width);
            m_Height = Math.Max(1, height);
            this.depth = Math.Max(1, depth);
            format = textureFormat;
            m_Slices = new Color32[this.depth][];
            for (int i = 0; i < this.depth; i++) m_Slices[i] = new Color32[m_Width * m_Height];
        }

        public int depth { get; }
        public TextureFormat format { get; }
        public override bool isReadable => m_Readable;

        public void SetPixels32(Color32[] colors, int arrayElement) => SetPixels32(colors, arrayElement, 0);

        /// <summary>
        /// The mip level is ignored because each slice keeps a single level, unlike Unity, which
        /// keeps a mip chain when mipChain is true.
        /// </summary>
        public void SetPixels32(Color32[] colors, int arrayElement, int miplevel)
        {
            Color32[] slice = m_Slices[arrayElement];
            Array.Copy(colors, slice, Math.Min(colors.Length, slice.Length));
        }

        public void SetPixels(Color[] colors, int arrayElement) => SetPixels(colors, arrayElement, 0);

        public void SetPixels(Color[] colors, int arrayElement, int miplevel)
        {
            Color32[] slice = m_Slices[arrayElement];
            for (int i = 0; i < colors.Length && i < slice.Length; i++) slice[i] = colors[i];
        }

        public Color32[] GetPixels32(int arrayElement) => (Color32[])m_Slices[arrayElement].Clone();
        public Color32[] GetPixels32(int arrayElement, int miplevel) => GetPixels32(arrayElement);

        public Color[] GetPixels(int arrayElement)
        {
            Color32[] slice = m_Slices[arrayElement];
            var r = new Color[slice.Length];
            for (int i = 0; i < r.Length; i++) r[i] = slice[i];
            return r;
        }

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            updateCount++;
            if (makeNoLongerReadable) m_Readable = false;
        }
    }
}
