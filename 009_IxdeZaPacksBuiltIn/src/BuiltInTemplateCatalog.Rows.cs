using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.BuiltIn
{
	public static partial class BuiltInTemplateCatalog
	{
		public static readonly ContentKey HouseTemplate = ContentKey.Parse("ixdeza:template/vp/worlds/earth/items/structures/house1");
		public static readonly ContentKey HouseItem = ContentKey.Parse("ixdeza:item/vp/worlds/earth/items/structures/house1");

		/// <summary>The baked template profiles; the house is the only one.</summary>
		public static IReadOnlyList<BuiltInTemplateRow> Rows { get; } = Array.AsReadOnly(new[] { CreateHouse() });

		private const string Buildings = "vp/worlds/earth/voxels/buildings/";

		/// <summary>
		/// A 5 x 4 x 5 cottage centred on its anchor: a floor of foundation cells, two storeys of
		/// wood wall round an emptied inside with a doorway on the -z side, and a roof. Each
		/// solid cell costs the item twin of its voxel.
		/// </summary>
		private static BuiltInTemplateRow CreateHouse()
		{
			List<BuiltInTemplateCell> cells = new();
			for (int y = 0; y < 4; y++)
			for (int z = -2; z <= 2; z++)
			for (int x = -2; x <= 2; x++)
			{
				bool edge = x == -2 || x == 2 || z == -2 || z == 2;
				bool doorway = x == 0 && z == -2 && y is 1 or 2;
				string part = y == 0 ? "voxelbuildingfloor" : y == 3 ? "voxelbuildingroof" : edge && !doorway ? "voxelbuildingwoodwall" : null;
				cells.Add(part == null
					? new BuiltInTemplateCell(x, y, z, default, default, 0, uint.MaxValue, false)
					: new BuiltInTemplateCell(x, y, z, ContentKey.Parse("built_in:voxel/" + Buildings + part),
						ContentKey.Parse("built_in:item/" + Buildings + part), 0, uint.MaxValue, y == 0));
			}
			BuiltInAssetEntry model = null;
			foreach (BuiltInAssetEntry entry in BuiltInNativeItemAssets.Assets) if (entry.Key == HouseItem) model = entry;
			return new BuiltInTemplateRow(HouseTemplate, HouseItem, model.SourceHash, 5, 4, 5, 0, 0, 0, true, true, 4, 256,
				HousePlacementRange, 0.0, cells);
		}
	}
}
