using System.Collections.Generic;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.BuiltIn;

/// <summary>
/// The item, voxel and creature rows of the data tables: natural voxel yields, tool-use rules,
/// melee and ranged items, creature spawns and creature loot.
/// </summary>
internal static partial class BuiltInGameplayDataTables
{
    private const string EarthVoxels = "built_in:voxel/vp/worlds/earth/voxels/";
    private const string EarthItems = "built_in:item/vp/worlds/earth/voxels/";

    /// <summary>
    /// Voxels whose break yields something other than their own item twin, or whose yield the
    /// pack names explicitly. Each row's pack is the namespace of its voxel.
    /// </summary>
    public static IReadOnlyList<NaturalVoxelDrop> VoxelDropRows { get; } = new NaturalVoxelDrop[]
    {
        new("built_in", Key(EarthVoxels + "grassland/voxelgrasslandtop"), Key(EarthItems + "grassland/voxelgrasslanddirt"), 1),
        new("built_in", Key(EarthVoxels + "forest/voxelforesttop"), Key(EarthItems + "forest/voxelforestdirt"), 1),
        new("built_in", Key(EarthVoxels + "desert/voxeldeserttop"), Key(EarthItems + "desert/voxeldesertdirt"), 1),
        new("isekai", BuiltInWorldPackIds.IronOreVoxel, BuiltInWorldPackIds.IronOreItem, 1),
        new("isekai", BuiltInWorldPackIds.SulfurOreVoxel, BuiltInWorldPackIds.SulfurOreItem, 1),
        new("isekai", BuiltInWorldPackIds.SpiritOreVoxel, BuiltInWorldPackIds.SpiritOreItem, 1),
        new("isekai", BuiltInWorldPackIds.SpiritHerbVoxel, BuiltInWorldPackIds.SpiritHerbItem, 1),
        new("isekai", BuiltInWorldPackIds.MapleLogVoxel, BuiltInWorldPackIds.MapleLogItem, 1),
    };

    /// <summary>
    /// One row for each harvesting-capable source item, with the range and cooldown of its source
    /// item. The pickaxe breaks rock, ore and masonry; the shovel breaks soil; the melee weapons
    /// break nothing faster than by hand.
    /// </summary>
    public static BuiltInToolUseRow[] ToolUseRows { get; } =
    {
        new(ContentKey.Parse("ixdeza:item/vp/worlds/earth/items/tools/mace"), 5d, 0.4d, new KeyValuePair<ContentKey, double>[0]),
        new(BuiltInCraftingContent.PickaxeItemKey, 5d, 0.1d, Rules(0.4d,
            BuiltInNaturalResourceProfile.SolidRockVoxelKey, BuiltInNaturalResourceProfile.CoalOreVoxelKey,
            BuiltInNaturalResourceProfile.GoldOreVoxelKey, BuiltInNaturalResourceProfile.GemsOreVoxelKey,
            Key(EarthVoxels + "other/sandstone/voxelsandstone"), Key(EarthVoxels + "other/brickwall/voxelbrickwall"),
            Key("built_in:voxel/stone/block"), Key("built_in:voxel/brick/block"), Key("built_in:voxel/sandstone/block"))),
        new(ContentKey.Parse("ixdeza:item/vp/worlds/earth/items/tools/shovel"), 5d, 0.2d, Rules(0.3d,
            Key(EarthVoxels + "grassland/voxelgrasslandtop"), Key(EarthVoxels + "grassland/voxelgrasslanddirt"),
            Key(EarthVoxels + "forest/voxelforesttop"), Key(EarthVoxels + "forest/voxelforestdirt"),
            Key(EarthVoxels + "desert/voxeldeserttop"), Key(EarthVoxels + "desert/voxeldesertdirt"))),
        new(ContentKey.Parse("ixdeza:item/vp/worlds/earth/items/weapons/sword"), 5d, 0.4d, new KeyValuePair<ContentKey, double>[0]),
    };

    public static BuiltInNativeItemDefinitions.MeleeItemRow[] MeleeItemRows { get; } =
    {
        new(ContentKey.Parse("ixdeza:item/vp/worlds/earth/items/tools/mace"), 5, 5d, 0.25d),
        new(ContentKey.Parse("ixdeza:item/vp/worlds/earth/items/weapons/sword"), 8, 5d, 0.25d),
    };

    /// <summary>
    /// The shotgun fires hitscan shells; the grenade is thrown and spends itself. The shell key is
    /// spelled out: BuiltInNativeItemDefinitions reads these rows while it initializes, so reading
    /// its ShotgunShellKey here would run that initialization before the rows exist.
    /// </summary>
    public static BuiltInNativeItemDefinitions.RangedItemRow[] RangedItemRows { get; } =
    {
        new(ContentKey.Parse("ixdeza:item/vp/worlds/earth/items/weapons/shotgun"), ContentKey.Parse("ixdeza:item/ammunition/shotgun_shell"),
            BuiltInNativeItemDefinitions.RangedKind.Hitscan, 7, 16d, 0.35d, 0d, 0d, 0d, 0d, 0d),
        new(ContentKey.Parse("ixdeza:item/vp/worlds/earth/items/weapons/grenade"), ContentKey.Parse("ixdeza:item/vp/worlds/earth/items/weapons/grenade"),
            BuiltInNativeItemDefinitions.RangedKind.TimedProjectile, 40, 0d, 1d, 2.5d, 4d, 12d, 9.81d, 0.2d),
    };

    /// <summary>The startup population of the Isekai world around its spawn: the species that have a
    /// persisted scene view (IsekaiCreatureSceneController), as the network world spawns them.</summary>
    public static IReadOnlyList<BuiltInCreatureSpawnRow> CreatureSpawnRows { get; } = new[]
    {
        Spawn("forest_sprite", BuiltInWorldPackIds.ForestSpriteCreature, 2, 12, 24, 72),
        Spawn("road_mimic", BuiltInWorldPackIds.RoadMimicCreature, 1, 12, 24, 72),
    };

    /// <summary>Loot of the Isekai creatures and of the wildlife species that have a table.</summary>
    public static IReadOnlyList<BuiltInCreatureDrops.DropRow> CreatureDropRows { get; } = new BuiltInCreatureDrops.DropRow[]
    {
        new(BuiltInWorldPackIds.MeadowSlimeCreature, BuiltInWorldPackIds.SpiritHerbItem, 1, 2),
        new(BuiltInWorldPackIds.GoblinScoutCreature, BuiltInWorldPackIds.CopperCoinItem, 1, 3),
        new(BuiltInWorldPackIds.GoblinScoutCreature, BuiltInWorldPackIds.IronArrowItem, 1, 2, 0.5),
        new(BuiltInWorldPackIds.ForestSpriteCreature, BuiltInWorldPackIds.SpiritHerbItem, 1, 1),
        new(BuiltInWorldPackIds.RoadMimicCreature, BuiltInWorldPackIds.CopperCoinItem, 3, 6),
        new(BuiltInWorldPackIds.RuinGolemCreature, BuiltInWorldPackIds.SpiritStoneItem, 2, 4),
        new(BuiltInWorldPackIds.ShadowChimeraCreature, Key("isekai:item/diamond"), 1, 1),
        new(Key("isekai:wildlife/hare"), Key("isekai:item/raw_meat"), 1, 1),
        new(Key("isekai:wildlife/wild_boar"), Key("isekai:item/raw_meat"), 1, 3),
        new(Key("isekai:wildlife/junglefowl"), Key("isekai:item/raw_fowl"), 1, 1),
        new(Key("isekai:wildlife/carp"), Key("isekai:item/raw_fish"), 1, 1),
        new(Key("isekai:wildlife/village_hen"), Key("isekai:item/hen_egg"), 1, 1, 0.5),
    };

    private static ContentKey Key(string value) => ContentKey.Parse(value);

    private static KeyValuePair<ContentKey, double>[] Rules(double cooldownSeconds, params ContentKey[] voxels)
    {
        var rules = new KeyValuePair<ContentKey, double>[voxels.Length];
        for (var i = 0; i < voxels.Length; i++) rules[i] = new KeyValuePair<ContentKey, double>(voxels[i], cooldownSeconds);
        return rules;
    }

    private static BuiltInCreatureSpawnRow Spawn(string name, ContentKey creature, int count, int attempts, int minRadius, int maxRadius) =>
        new(Key("isekai:spawn/" + name), BuiltInWorldPackIds.Isekai, BuiltInWorldPackIds.IsekaiWorldGeneration, creature, count, attempts, minRadius, maxRadius);
}
