using System.Collections.Generic;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.Isekai.Runtime
{
    /// <summary>
    /// The summoning's structures on the kingdom above the clouds: the summoning hall the hero
    /// arrives in, the demon lord's throne and the lost waystones a failed summoning drops one
    /// at, with the demo sites each stands on. Every one is warded: a ward crystal sits one
    /// below its "ward" anchor.
    /// </summary>
    public static class IsekaiStructureBlueprints
    {
        /// <summary>The crystal at the heart of each ward (the stock pack's gem ore).</summary>
        public static readonly ContentKey WardCrystalVoxel = ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/ores/voxeloregems");

        public static readonly ContentKey SummoningHallSite = ContentKey.Parse("isekai:site/summoning_hall");
        public static readonly ContentKey DemonThroneSite = ContentKey.Parse("isekai:site/demon_throne");
        public static readonly ContentKey LostWaystoneWestSite = ContentKey.Parse("isekai:site/lost_waystone_west");
        public static readonly ContentKey LostWaystoneEastSite = ContentKey.Parse("isekai:site/lost_waystone_east");
        public static readonly ContentKey LostWaystoneSouthSite = ContentKey.Parse("isekai:site/lost_waystone_south");
        public static readonly ContentKey[] LostWaystoneSites = { LostWaystoneWestSite, LostWaystoneEastSite, LostWaystoneSouthSite };

        public static readonly ContentKey LostWaystoneKey = ContentKey.Parse("isekai:structure/lost_waystone");

        private const string Bedrock = "built_in:voxel/vp/worlds/earth/voxels/other/bedrock/voxelbedrock";

        /// <summary>
        /// A stone hall entered from the south, the royals on a dais at its north end and the
        /// ward crystal in the middle of the floor.
        /// </summary>
        public static readonly WorldStructureBlueprint SummoningHall = WorldStructureBlueprint.Parse(
            Hall("isekai:structure/summoning_hall", 15, 8, 19, IsekaiBlueprintText.Stone)
                .Anchor("king", 7, 2, 15, 2).Anchor("princess", 5, 2, 15, 2).Anchor("herald", 9, 2, 15, 2)
                .Anchor("guard_dais_west", 3, 1, 14, 1).Anchor("guard_dais_east", 11, 1, 14, 3)
                .Anchor("guard_door_west", 5, 1, 1).Anchor("guard_door_east", 9, 1, 1).ToString());

        /// <summary>A smaller hall of bedrock with the demon lord's throne on its dais.</summary>
        public static readonly WorldStructureBlueprint DemonThrone = WorldStructureBlueprint.Parse(
            Hall("isekai:structure/demon_throne", 11, 7, 13, Bedrock).Anchor("throne", 5, 2, 10, 2).ToString());

        /// <summary>A lone stone pillar with the ward crystal on its top, and a step where one arrives.</summary>
        public static readonly WorldStructureBlueprint LostWaystone = WorldStructureBlueprint.Parse(
            new IsekaiBlueprintText(LostWaystoneKey.Value, 3, 6, 3)
                .Box(IsekaiBlueprintText.Stone, 1, 0, 1, 1, 3, 1).Box(WardCrystalVoxel.Value, 1, 4, 1, 1, 4, 1)
                .Box(IsekaiBlueprintText.Stone, 1, 0, 0, 1, 0, 0)
                .Anchor("arrival", 1, 1, 0).Anchor("ward", 1, 5, 1).ToString());

        private static readonly IsekaiStructureSite[] Demo =
        {
            new IsekaiStructureSite(SummoningHallSite, SummoningHall, 0, 100, 0),
            new IsekaiStructureSite(DemonThroneSite, DemonThrone, 0, 100, 600),
            new IsekaiStructureSite(LostWaystoneWestSite, LostWaystone, -480, 100, 40),
            new IsekaiStructureSite(LostWaystoneEastSite, LostWaystone, 480, 100, -40),
            new IsekaiStructureSite(LostWaystoneSouthSite, LostWaystone, 40, 100, -480),
        };

        /// <summary>The demo sites: where each of the structures stands in the kingdom, the hall first.</summary>
        public static IReadOnlyList<IsekaiStructureSite> DemoSites() => Demo;

        /// <summary>
        /// The shell of a hall: a floor, walls with a three-wide doorway in the south wall, a
        /// roof, a dais at the north end and the ward crystal mid-floor, with the arrival inside
        /// the doorway.
        /// </summary>
        private static IsekaiBlueprintText Hall(string key, int sizeX, int sizeY, int sizeZ, string stone)
        {
            int middle = sizeX / 2;
            int top = sizeY - 2;
            int back = sizeZ - 1;
            return new IsekaiBlueprintText(key, sizeX, sizeY, sizeZ)
                .Box(stone, 0, 0, 0, sizeX - 1, 0, back)
                .Box(stone, 0, 1, 0, 0, top, back).Box(stone, sizeX - 1, 1, 0, sizeX - 1, top, back)
                .Box(stone, 1, 1, back, sizeX - 2, top, back)
                .Box(stone, 1, 1, 0, middle - 2, top, 0).Box(stone, middle + 2, 1, 0, sizeX - 2, top, 0)
                .Box(stone, middle - 1, 4, 0, middle + 1, top, 0)
                .Box(stone, 0, sizeY - 1, 0, sizeX - 1, sizeY - 1, back)
                .Box(stone, middle - 3, 1, back - 4, middle + 3, 1, back - 2)
                .Box(WardCrystalVoxel.Value, middle, 1, back / 2, middle, 1, back / 2)
                .Anchor("arrival", middle, 1, 2).Anchor("ward", middle, 2, back / 2);
        }
    }
}
