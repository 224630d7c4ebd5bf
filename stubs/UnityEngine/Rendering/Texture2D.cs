// Stand-in for UnityEngine.Texture2D: a CPU pixel array (white when blank); nothing reaches a GPU.
using System;

namespace UnityEngine
{
    public partial class Texture2D : Texture
    {
        Color32[] m_Pixels;
        bool m_Readable = true;
        static Texture2D s_White, s_Black, s_Gray, s_Normal;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_Width = Math.Max(1, width);
            m_Height = Math.Max(1, height);
            format = textureFormat;
            m_Pixels = new Color32[m_Width * m_Height];
        }
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear) : this(width, height, textureFormat, mipCount > 1, linear) { }

        public TextureFormat format { get; private set; }
        public override bool isReadable => m_Readable;
        public bool alphaIsTransparency { get; set; }

        public static Texture2D whiteTexture => s_White ?? (s_White = Filled("UnityWhite", new Color32(255, 255, 255, 255)));
        public static Texture2D blackTexture => s_Black ?? (s_Black = Filled("UnityBlack", new Color32(0, 0, 0, 255)));
        public static Texture2D grayTexture => s_Gray ?? (s_Gray = Filled("UnityGrey", new Color32(128, 128, 128, 255)));
        public static Texture2D normalTexture => s_Normal ?? (s_Normal = Filled("UnityNormalMap", new Color32(128, 128, 255, 255)));

        static Texture2D Filled(string name, Color32 c)
        {
            var t = new Texture2D(4, 4) { name = name };
            for (int i = 0; i < t.m_Pixels.Length; i++) t.m_Pixels[i] = c;
            return t;
        }

        int Index(int x, int y)
        {
            x = wrapMode == TextureWrapMode.Clamp ? Mathf.Clamp(x, 0, m_Width - 1) : ((x % m_Width) + m_Width) % m_Width;
            y = wrapMode == TextureWrapMode.Clamp ? Mathf.Clamp(y, 0, m_Height - 1) : ((y % m_Height) + m_Height) % m_Height;
            return y * m_Width + x;
        }

        public void SetPixel(int x, int y, Color color) => m_Pixels[Index(x, y)] = color;
        /// <summary>
        /// Each texture holds a single level, so the mip level is ignored; Unity addresses the
        /// chosen level of a mip chain.
        /// </summary>
        public void SetPixel(int x, int y, Color color, int mipLevel) => SetPixel(x, y, color);
        public Color GetPixel(int x, int y) => m_Pixels[Index(x, y)];
        public Color GetPixel(int x, int y, int mipLevel) => GetPixel(x, y);

        public Color GetPixelBilinear(float u, float v)
            => GetPixel(Mathf.FloorToInt(u * m_Width), Mathf.FloorToInt(v * m_Height));

        public Color[] GetPixels()
        {
            var r = new Color[m_Pixels.Length];
            for (int i = 0; i < r.Length; i++) r[i] = m_Pixels[i];
            return r;
        }

        public Color[] GetPixels(int miplevel) => GetPixels();

        public void SetPixels(Color[] colors)
        {
            for (int i = 0; i < colors.Length && i < m_Pixels.Length; i++) m_Pixels[i] = colors[i];
        }

        public void SetPixels(Color[] colors, int miplevel) => SetPixels(colors);

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }

        public Color32[] GetPixels32() => (Color32[])m_Pixels.Clone();
        public Color32[] GetPixels32(int miplevel) => GetPixels32();

        public void SetPixels32(Color32[] colors)
        {
            Array.Copy(colors, m_Pixels, Math.Min(colors.Length, m_Pixels.Length));
        }

        public void SetPixels32(Color32[] colors, int miplevel) => SetPixels32(colors);

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            updateCount++;
            if (makeNoLongerReadable) m_Readable = false;
        }

        public bool Reinitialize(int width, int height)
        {
            m_Width = Math.Max(1, width);
            m_Height = Math.Max(1, height);
            m_Pixels = new Color32[m_Width * m_Height];
            return true;
        }

        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            this.format = format;
            return Reinitialize(width, height);
        }

        public bool Resize(int width, int height) => Reinitialize(width, height);

        /// <summary>
        /// Unity returns the bytes in the texture's own format; this stub always writes 4 bytes per
        /// pixel in r, g, b, a order, whatever format says.
        /// </summary>
        public byte[] GetRawTextureData()
        {
            var bytes = new byte[m_Pixels.Length * 4];
            for (int i = 0; i < m_Pixels.Length; i++)
            {
                bytes[i * 4] = m_Pixels[i].r;
                bytes[i * 4 + 1] = m_Pixels[i].g;
                bytes[i * 4 + 2] = m_Pixels[i].b;
                bytes[i * 4 + 3] = m_Pixels[i].a;
            }
            return bytes;
        }

        public void LoadRawTextureData(byte[] data)
        {
            for (int i = 0; i < m_Pixels.Length && i * 4 + 3 < data.Length; i++)
                m_Pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
        }

        /// <summary>
        /// Unity copies pixels from the active render target; both overloads here do nothing and
        /// leave the pixels unchanged.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY) { }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) { }
    }
}
