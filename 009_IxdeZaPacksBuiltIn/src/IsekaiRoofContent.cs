using System.Collections.Generic;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.BuiltIn;

/// <summary>
/// The pitched roof course: a tile roof and a timber roof, every block raised on a slope of
/// the same material.
///
/// A slope is one of four directions, so every roof takes four authored voxels and four
/// spellings for the shape editor's Roof Slope Shape.
/// </summary>
public static class IsekaiRoofContent
{
    /// <summary>
    /// The spellings the roof decoder strips, exactly and in this order. <c>north</c> is not
    /// a prefix of anything else here, so the first hit is the only hit.
    /// </summary>
    public static readonly string[] Directions = ["north", "east", "south", "west"];

    /// <summary>The same words in the prefab file names.</summary>
    public static readonly string[] DirectionNames = ["North", "East", "South", "West"];

    /// <summary>
    /// Name goes into every item, recipe and voxel key, and AssetName into the prefab names. Tile's
    /// default Station stands for no station. Both materials cost 2 of their ingredient per craft
    /// of SlopesPerCraft slopes.
    /// </summary>
    public static IReadOnlyList<Material> Materials { get; } =
    [
        new("tile", "Tile", "Mái ngói dốc", "Sloped roof tile",
            "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/RoofTile.asset",
            ContentKey.Parse("isekai:item/roof_tile"), 2, default),
        new("timber", "Timber", "Mái gỗ dốc", "Sloped timber roof",
            "Assets/WorldPacks/BuiltIn/Resources/Worlds/BuiltIn/Voxels/timber_ancient_plank.asset",
            ContentKey.Parse("built_in:item/timber/ancient/plank"), 2,
            ContentKey.Parse("isekai:voxel/carpenter_bench")),
    ];

    /// <summary>
    /// How many slopes one craft yields. Timber needs the carpenter's bench; tile needs no
    /// station.
    /// </summary>
    public const ushort SlopesPerCraft = 4;

    /// <summary>Every authored voxel, enumerated, for rules that generate themselves.</summary>
    public static IEnumerable<ContentKey> Voxels()
    {
        // Material-major order gives the four tile slopes north to west, then the four timber
        // ones: 8 keys, where index = material index × 4 + turn.
        foreach (var material in Materials)
        {
            // The same turn indexes Directions and DirectionNames, so both arrays must keep the
            // same length and order.
            for (var turn = 0; turn < Directions.Length; turn += 1)
            {
                yield return material.Voxel(turn);
            }
        }
    }

    /// <summary>One carriable, placeable material and its four slopes.</summary>
    public readonly struct Material
    {
        /// <param name="textureFrom">The voxel asset whose texture dresses each face.</param>
        public Material(string name, string assetName, string vietnameseName, string englishName, string textureFrom, ContentKey ingredient, ushort ingredientQuantity, ContentKey station)
        {
            Name = name;
            AssetName = assetName;
            VietnameseName = vietnameseName;
            EnglishName = englishName;
            TextureFrom = textureFrom;
            Ingredient = ingredient;
            IngredientQuantity = ingredientQuantity;
            Station = station;
        }

        /// <summary>
        /// Lowercase key token. For timber, Voxel(1) is isekai:voxel/roof_slope_timber_east and
        /// VoxelAssetName(1) is RoofSlopeTimberEast.
        /// </summary>
        public string Name { get; }

        /// <summary>The name part shared by every slope's asset.</summary>
        public string AssetName { get; }

        public string VietnameseName { get; }
        public string EnglishName { get; }
        public string TextureFrom { get; }
        public ContentKey Ingredient { get; }
        public ushort IngredientQuantity { get; }
        public ContentKey Station { get; }

        /// <summary>
        /// Item and recipe share the path roof_slope_&lt;name&gt;, for example
        /// isekai:item/roof_slope_timber. Each access parses a fresh key.
        /// </summary>
        public ContentKey Item => ContentKey.Parse("isekai:item/roof_slope_" + Name);
        public ContentKey Recipe => ContentKey.Parse("isekai:recipe/roof_slope_" + Name);

        /// <param name="turn">An index into <see cref="Directions"/>.</param>
        public ContentKey Voxel(int turn) => ContentKey.Parse("isekai:voxel/roof_slope_" + Name + "_" + Directions[turn]);

        /// <param name="turn">An index into <see cref="Directions"/>.</param>
        public string VoxelAssetName(int turn) => "RoofSlope" + AssetName + DirectionNames[turn];
    }
}
