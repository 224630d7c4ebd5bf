using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.Isekai.Runtime
{
    /// <summary>
    /// Writes the pack's structure blueprints in the <see cref="WorldStructureBlueprint"/> text
    /// form: the header, the key, the size, then palette, box and anchor lines in the order they
    /// are added. Every voxel gets its palette symbol the first time a box uses it.
    /// </summary>
    internal sealed class IsekaiBlueprintText
    {
        /// <summary>The stock pack's door leaf; its key holds "/door", which is how a leaf is found.</summary>
        public const string DoorLeaf = "built_in:voxel/vp/worlds/earth/voxels/other/door/voxeldoorleft";
        public const string Stone = "built_in:voxel/stone/block";

        private readonly StringBuilder _text = new StringBuilder();
        private readonly Dictionary<string, string> _symbols = new Dictionary<string, string>(StringComparer.Ordinal);

        public IsekaiBlueprintText(string key, int sizeX, int sizeY, int sizeZ)
        {
            SizeX = sizeX;
            SizeY = sizeY;
            SizeZ = sizeZ;
            _text.Append(WorldStructureBlueprint.FormatHeader).Append("\nkey ").Append(key)
                .Append("\nsize ").Append(Numbers(sizeX, sizeY, sizeZ));
        }

        public int SizeX { get; }
        public int SizeY { get; }
        public int SizeZ { get; }

        /// <summary>One box of a voxel, both corners inclusive.</summary>
        public IsekaiBlueprintText Box(string voxel, int minX, int minY, int minZ, int maxX, int maxY, int maxZ)
        {
            if (!_symbols.TryGetValue(voxel, out string symbol))
            {
                symbol = "v" + _symbols.Count.ToString(CultureInfo.InvariantCulture);
                _symbols.Add(voxel, symbol);
                _text.Append("\npalette ").Append(symbol).Append(' ').Append(voxel);
            }

            _text.Append("\nbox ").Append(symbol).Append(' ').Append(Numbers(minX, minY, minZ, maxX, maxY, maxZ));
            return this;
        }

        public IsekaiBlueprintText Anchor(string name, int x, int y, int z, int yawQuarterTurns = 0)
        {
            _text.Append("\nanchor ").Append(name).Append(' ').Append(Numbers(x, y, z, yawQuarterTurns));
            return this;
        }

        /// <summary>
        /// A one-room building: a floor at y 0 behind an open front row (z 0), four walls up to
        /// one below the roof, a flat roof, and a door leaf two high in the middle of the front
        /// wall. The "door" anchor stands in the open row before the leaf, on a doorstep (a site
        /// arrives on a built cell); the room inside runs
        /// from x 1 to sizeX - 2, y 1 and z 2 to sizeZ - 2.
        /// </summary>
        public static IsekaiBlueprintText Hut(string key, int sizeX, int sizeY, int sizeZ, string floor, string wall, string roof)
        {
            var text = new IsekaiBlueprintText(key, sizeX, sizeY, sizeZ);
            int middle = sizeX / 2;
            int top = sizeY - 2;
            text.Box(floor, 0, 0, 1, sizeX - 1, 0, sizeZ - 1)
                .Box(floor, middle, 0, 0, middle, 0, 0)
                .Box(wall, 0, 1, 1, middle - 1, top, 1)
                .Box(wall, middle + 1, 1, 1, sizeX - 1, top, 1)
                .Box(DoorLeaf, middle, 1, 1, middle, 2, 1)
                .Box(wall, 0, 1, sizeZ - 1, sizeX - 1, top, sizeZ - 1)
                .Box(wall, 0, 1, 2, 0, top, sizeZ - 2)
                .Box(wall, sizeX - 1, 1, 2, sizeX - 1, top, sizeZ - 2)
                .Box(roof, 0, sizeY - 1, 1, sizeX - 1, sizeY - 1, sizeZ - 1);
            if (top >= 3)
            {
                text.Box(wall, middle, 3, 1, middle, top, 1);
            }

            return text.Anchor(IsekaiVillageBlueprints.DoorAnchor, middle, 1, 0, 2);
        }

        public override string ToString() => _text.ToString();

        private static string Numbers(params int[] values)
        {
            var words = new string[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                words[i] = values[i].ToString(CultureInfo.InvariantCulture);
            }

            return string.Join(" ", words);
        }
    }
}
