/*
 * Reads a binary palette index that records, for a square texture, which colour group and shade
 * each texel uses, plus a list of fixed-colour texels. It paints these into RGBA pixels, using
 * caller-supplied ramps in place of group defaults where given. Parsed indexes are cached per
 * TextAsset. Painted textures are shared through a reference-counted static cache keyed by the
 * index and a hash of the ramps in effect. Each Acquire must be matched by one Release of the
 * returned texture, and the last Release destroys it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    public sealed class IxdeZaPaletteIndex
    {
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("WNPI1\0");

        private readonly string[] _names;
        /// <summary>
        /// Default ramp for each group, in the same order as _names; every shade is read with alpha
        /// 255.
        /// </summary>
        private readonly Color32[][] _built;
        /// <summary>
        /// Two bytes per texel, row by row from the top: a 1-based group number, where 0 leaves the
        /// texel empty, and a shade index into that group's ramp.
        /// </summary>
        private readonly byte[] _grid;
        /// <summary>
        /// Texels painted over the grid with a set colour, in the same top-down coordinates as the
        /// grid.
        /// </summary>
        private readonly (byte X, byte Y, Color32 Color)[] _fixed;

        public int Size { get; }

        public IReadOnlyList<string> Cascades => _names;

        private IxdeZaPaletteIndex(int size, string[] names, Color32[][] built,
            byte[] grid, (byte, byte, Color32)[] fixedTexels)
        {
            Size = size; _names = names; _built = built; _grid = grid; _fixed = fixedTexels;
        }

        public static IxdeZaPaletteIndex Of(TextAsset asset)
        {
            if (asset == null) return null;
            // Each asset is parsed once; a parse failure throws and caches nothing, so the next
            // call tries again.
            if (!Parsed.TryGetValue(asset, out var index))
            {
                index = Parse(asset.bytes);
                Parsed.Add(asset, index);
            }
            return index;
        }

        public static IxdeZaPaletteIndex Parse(byte[] data)
        {
            // The header bytes must match exactly; the length check covers the header plus the
            // 2-byte size and 1-byte group count read next.
            if (data == null || data.Length < Magic.Length + 3) throw new InvalidDataException("Not a palette index.");
            for (int index = 0; index < Magic.Length; index++)
                if (data[index] != Magic[index]) throw new InvalidDataException("Not a palette index.");
            using var reader = new BinaryReader(new MemoryStream(data, Magic.Length, data.Length - Magic.Length));
            // BinaryReader reads little-endian; sizes from 16 to 256 inclusive are accepted.
            int size = reader.ReadUInt16();
            if (size < 16 || size > MaximumSize) throw new InvalidDataException($"Unsupported palette index size {size}.");
            int groupCount = reader.ReadByte();
            var names = new string[groupCount];
            var built = new Color32[groupCount][];
            for (int group = 0; group < groupCount; group++)
            {
                // Each group is a length-prefixed UTF-8 name, then a shade-count byte and 3 bytes
                // (R, G, B) per shade, so a group holds at most 255 shades.
                names[group] = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadByte()));
                built[group] = new Color32[reader.ReadByte()];
                for (int shade = 0; shade < built[group].Length; shade++)
                    built[group][shade] = new Color32(reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), 255);
            }
            var fixedCount = (int)reader.ReadUInt32();
            var fixedTexels = new (byte, byte, Color32)[fixedCount];
            for (int texel = 0; texel < fixedCount; texel++)
                fixedTexels[texel] = (reader.ReadByte(), reader.ReadByte(), new Color32(reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), 255));
            var compressed = reader.ReadBytes((int)reader.ReadUInt32());
            // For example, size 64 gives 64*64*2 = 8192 bytes of decompressed grid.
            byte[] grid = new byte[size * size * 2];
            using (var deflate = new System.IO.Compression.DeflateStream(new MemoryStream(compressed),
                System.IO.Compression.CompressionMode.Decompress))
                for (int filled = 0; filled < grid.Length;)
                {
                    // Read may return fewer bytes than asked, so the loop repeats until the grid
                    // is full; decompressed bytes beyond the grid are never read.
                    int read = deflate.Read(grid, filled, grid.Length - filled);
                    if (read <= 0) throw new InvalidDataException("Palette index is cut short.");
                    filled += read;
                }
            return new IxdeZaPaletteIndex(size, names, built, grid, fixedTexels);
        }

        /// <summary>
        /// Hashes the same ramps Paint would use, so null ramps and ramps equal to the defaults
        /// give the same value and share one texture.
        /// </summary>
        private ulong Fingerprint(IReadOnlyDictionary<string, Color32[]> ramps)
        {
            ulong hash = 14695981039346656037;
            // Folds each byte in by xor then multiply, in FNV-1a form, with the product wrapping
            // on overflow.
            void byteHash(byte value) { hash = unchecked((hash ^ value) * 1099511628211); }
            for (int group = 0; group < _names.Length; group++)
            {
                var ramp = ramps != null && ramps.TryGetValue(_names[group], out var given) && given is { Length: > 0 }
                    ? given : _built[group];
                foreach (var color in ramp) { byteHash(color.r); byteHash(color.g); byteHash(color.b); }
                // The 0xFF after each group marks where its ramp ends, so moving a shade from one
                // group to the next changes the hash.
                byteHash(0xFF);
            }
            return hash;
        }

        private const int MaximumSize = 256;
        private static readonly Dictionary<TextAsset, IxdeZaPaletteIndex> Parsed = new Dictionary<TextAsset, IxdeZaPaletteIndex>();

        /// <summary>
        /// The key is the index instance plus its fingerprint; the value is the texture and the
        /// number of Acquire calls not yet released.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<(IxdeZaPaletteIndex Index, ulong Fingerprint), (Texture2D Texture, int Owners)>
            Painted = new System.Collections.Generic.Dictionary<(IxdeZaPaletteIndex, ulong), (Texture2D, int)>();

        public static int PaintedCount => Painted.Count;

        public Texture2D Acquire(IReadOnlyDictionary<string, Color32[]> ramps)
        {
            var key = (this, Fingerprint(ramps));
            // A texture destroyed elsewhere compares equal to null in Unity, so its entry is
            // replaced below by a freshly painted one with one owner.
            if (Painted.TryGetValue(key, out var shared) && shared.Texture != null)
            {
                Painted[key] = (shared.Texture, shared.Owners + 1);
                return shared.Texture;
            }
            var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = "Painted part " + key.Item2.ToString("X16") };
            texture.filterMode = FilterMode.Point; texture.wrapMode = TextureWrapMode.Clamp;
            texture.SetPixels32(Paint(ramps));
            // Pixels are uploaded once without mipmaps and the CPU copy is dropped, so the texture
            // cannot be read back or repainted.
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            Painted[key] = (texture, 1);
            return texture;
        }

        public static void Release(Texture2D texture)
        {
            if (texture == null) return;
            // Finds the entry by a linear search on the texture; a texture not in the cache is
            // ignored.
            foreach (var entry in Painted)
                if (entry.Value.Texture == texture)
                {
                    if (entry.Value.Owners > 1) Painted[entry.Key] = (texture, entry.Value.Owners - 1);
                    else
                    {
                        Painted.Remove(entry.Key);
                        // Destroy is for play mode; outside play mode DestroyImmediate is used
                        // instead.
                        if (Application.isPlaying) UnityEngine.Object.Destroy(texture);
                        else UnityEngine.Object.DestroyImmediate(texture);
                    }
                    // Returns right after changing Painted so the enumeration does not go on over
                    // a modified dictionary.
                    return;
                }
        }

        public Color32[] Paint(IReadOnlyDictionary<string, Color32[]> ramps)
        {
            // One colour set per group: the given ramp when present, else the pack default.
            var active = new Color32[_names.Length][];
            for (int group = 0; group < active.Length; group++)
                active[group] = ramps != null && ramps.TryGetValue(_names[group], out var given) && given is { Length: > 0 }
                    ? given : _built[group];
            var pixels = new Color32[Size * Size];
            for (int row = 0; row < Size; row++)
            {
                // Unity pixel arrays start at the bottom row, so grid row 0 goes to the last row;
                // with Size 16, row 0 starts at 15*16 = 240.
                int flipped = (Size - 1 - row) * Size;
                for (int column = 0; column < Size; column++)
                {
                    int entry = (row * Size + column) * 2;
                    int keyIndex = _grid[entry];
                    // Skipped texels keep the default Color32, which is fully transparent black.
                    if (keyIndex == 0 || keyIndex > active.Length) continue;
                    var ramp = active[keyIndex - 1];
                    // The shade index is clamped to the ramp's last entry; for example, shade 9 in
                    // a 4-colour ramp uses index 3.
                    pixels[flipped + column] = ramp[Mathf.Min(_grid[entry + 1], ramp.Length - 1)];
                }
            }
            // Fixed texels are applied last and override grid colours; any lying outside the
            // texture are skipped.
            foreach (var texel in _fixed)
            {
                if (texel.X >= Size || texel.Y >= Size) continue;
                pixels[(Size - 1 - texel.Y) * Size + texel.X] = texel.Color;
            }
            return pixels;
        }
    }
}
