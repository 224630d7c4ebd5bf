// Stand-in for UnityEngine.ImageConversion: no JPEG or PNG codec. EncodeToJPG/EncodeToPNG write the
// texture in a plain raw form (a marker, width, height, then RGBA bytes) and LoadImage reads that
// form back; any other bytes are refused.
using System;

namespace UnityEngine
{
    public static partial class ImageConversion
    {
        static readonly byte[] s_Marker = { (byte)'I', (byte)'X', (byte)'R', (byte)'W' };

        /// <summary>
        /// The quality argument is ignored, so the output is the same raw form that EncodeToPNG
        /// writes.
        /// </summary>
        public static byte[] EncodeToJPG(this Texture2D tex, int quality) => Encode(tex);
        public static byte[] EncodeToJPG(this Texture2D tex) => Encode(tex);
        public static byte[] EncodeToPNG(this Texture2D tex) => Encode(tex);

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length < 12) return false;
            for (int i = 0; i < s_Marker.Length; i++) if (data[i] != s_Marker[i]) return false;
            int width = BitConverter.ToInt32(data, 4);
            int height = BitConverter.ToInt32(data, 8);
            if (width <= 0 || height <= 0 || (long)width * height * 4 != data.Length - 12) return false;
            var pixels = new Color32[width * height];
            for (int i = 0, o = 12; i < pixels.Length; i++, o += 4)
                pixels[i] = new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]);
            tex.Reinitialize(width, height);
            tex.SetPixels32(pixels);
            tex.Apply(false, markNonReadable);
            return true;
        }

        static byte[] Encode(Texture2D tex)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            Color32[] pixels = tex.GetPixels32();
            var data = new byte[12 + pixels.Length * 4];
            Array.Copy(s_Marker, data, s_Marker.Length);
            BitConverter.GetBytes(tex.width).CopyTo(data, 4);
            BitConverter.GetBytes(tex.height).CopyTo(data, 8);
            for (int i = 0, o = 12; i < pixels.Length; i++, o += 4)
            {
                data[o] = pixels[i].r; data[o + 1] = pixels[i].g; data[o + 2] = pixels[i].b; data[o + 3] = pixels[i].a;
            }

            return data;
        }
    }
}
