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
		private const string BrickWall = "vp/worlds/earth/voxels/other/brickwall/voxelbrickwall";

		/// <summary>
		/// A 5 x 5 x 5 cottage centred on its anchor: a packed-soil footing of foundation cells,
		/// a floor, a course of brick wall and a course of wood wall round an emptied inside with a
		/// doorway on the -z side, and a roof. Each solid cell costs the item twin of its voxel,
		/// which the house construction recipes make from planks, soil and stone.
		/// </summary>
		private static BuiltInTemplateRow CreateHouse()
		{
			List<BuiltInTemplateCell> cells = new();
			for (int y = 0; y < 5; y++)
			for (int z = -2; z <= 2; z++)
			for (int x = -2; x <= 2; x++)
			{
				bool edge = x == -2 || x == 2 || z == -2 || z == 2;
				bool doorway = x == 0 && z == -2 && y is 2 or 3;
				string? part = y switch
				{
					0 => "voxelbuildingsoil",
					1 => "voxelbuildingfloor",
					4 => "voxelbuildingroof",
					_ => edge && !doorway ? (y == 2 ? BrickWall : "voxelbuildingwoodwall") : null
				};
				cells.Add(part == null
					? new BuiltInTemplateCell(x, y, z, default, default, 0, uint.MaxValue, false)
					: new BuiltInTemplateCell(x, y, z, ContentKey.Parse("built_in:voxel/" + (part == BrickWall ? part : Buildings + part)),
						ContentKey.Parse("built_in:item/" + (part == BrickWall ? part : Buildings + part)), 0, uint.MaxValue, y == 0));
			}
			BuiltInAssetEntry model = BuiltInNativeItemAssets.Assets.Single(entry => entry.Key == HouseItem);
			return new BuiltInTemplateRow(HouseTemplate, HouseItem, model.SourceHash, 5, 5, 5, 0, 0, 0, true, true, 4, 256,
				HousePlacementRange, 0.0, cells);
		}
	}
}
