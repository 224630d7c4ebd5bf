using System.Collections.Generic;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.BuiltIn;

/// <summary>
/// The two research stations: what each can teach, and the material a lesson consumes.
///
/// A knowledge key and a recipe are deliberately different names. Crafting recipes are
/// <c>isekai:recipe/&lt;path&gt;</c>, so a knowledge key that shared that path would grant a
/// recipe the player could never craft.
/// </summary>
public static class IsekaiResearchContent
{
    /// <summary>The knowledge the forge teaches.</summary>
    public static readonly ContentKey ForgeResearch = ContentKey.Parse("isekai:knowledge/research_forge");

    /// <summary>The knowledge the apothecary's table teaches.</summary>
    public static readonly ContentKey ApothecaryResearch = ContentKey.Parse("isekai:knowledge/research_apothecary");

    /// <summary>
    /// Each row holds the station voxel, the knowledge it teaches, the material a lesson consumes,
    /// how many of it, then the Vietnamese and English names. A forge lesson takes 4 stone blocks;
    /// an apothecary lesson takes 2 spirit herbs.
    /// </summary>
    public static IReadOnlyList<Study> Studies { get; } =
    [
        new(ContentKey.Parse("isekai:voxel/forge"), ForgeResearch,
            ContentKey.Parse("built_in:item/stone/block"), 4, "Rèn kim loại", "Smithing"),
        new(ContentKey.Parse("isekai:voxel/apothecary_table"), ApothecaryResearch,
            ContentKey.Parse("isekai:item/spirit_herb"), 2, "Bào chế thảo dược", "Herbal craft"),
    ];

    /// <summary>
    /// Holds the same two keys, in the same order, as the Knowledge column of Studies.
    /// </summary>
    public static IReadOnlyList<ContentKey> Knowledge { get; } = [ForgeResearch, ApothecaryResearch];

    /// <summary>What a station can teach, what each lesson costs, and the Lore tab's two names for it.</summary>
    public readonly struct Study
    {
        /// <summary>
        /// Quantity is a ushort, so a lesson costs between 0 and 65535 of its material.
        /// </summary>
        public Study(ContentKey station, ContentKey knowledge, ContentKey material, ushort quantity,
            string vietnameseName, string englishName)
        {
            Station = station;
            Knowledge = knowledge;
            Material = material;
            Quantity = quantity;
            VietnameseName = vietnameseName;
            EnglishName = englishName;
        }

        public ContentKey Station { get; }
        public ContentKey Knowledge { get; }
        public ContentKey Material { get; }
        public ushort Quantity { get; }
        public string VietnameseName { get; }
        public string EnglishName { get; }
    }

    /// <summary>
    /// The first row whose station matches wins. On a miss the default Study has default keys, a
    /// zero quantity and null names.
    /// </summary>
    public static bool TryGetStudy(ContentKey station, out Study study)
    {
        foreach (var candidate in Studies)
        {
            if (candidate.Station != station) { continue; }
            study = candidate;
            return true;
        }

        study = default;
        return false;
    }
}
