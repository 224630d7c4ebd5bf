/*
 * Holds the fixed content keys for the first village slice (crops, seeds, gathered items, a salve
 * recipe, coin, market, commission board, faction and creatures) so other code shares one value
 * for each. The moonberry and bamboo keys reuse the built-in pack's values rather than parsing new
 * ones. Two factories turn a caller's center address into a regional population zone for meadow
 * slimes or goblin scouts. A third passes the commission board key to the gameplay data tables to
 * build its pool.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using ECS = IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Packs.Isekai.Runtime;

/// <summary>First village economy, ecology, faction, market, and board slice.</summary>
public static class IsekaiLivingVillageCatalog
{
    public static readonly ContentKey RiceCrop = ContentKey.Parse("isekai:crop/rice");

    public static readonly ContentKey RiceSeedItem = ContentKey.Parse("isekai:item/rice_seed");

    public static readonly ContentKey PolishedRiceItem = ContentKey.Parse("isekai:item/polished_rice");

    public static readonly ContentKey SpiritHerbNode = ContentKey.Parse("isekai:gathering_node/spirit_herb");

    public static readonly ContentKey SpiritHerbItem = ContentKey.Parse("isekai:item/spirit_herb");

    public static readonly ContentKey SpiritOreNode = ContentKey.Parse("isekai:gathering_node/spirit_ore");

    public static readonly ContentKey SpiritOreItem = ContentKey.Parse("isekai:item/spirit_ore");

    public static readonly ContentKey HealingSalveRecipe = ContentKey.Parse("isekai:recipe/healing_salve");

    public static readonly ContentKey HealingSalveItem = ContentKey.Parse("isekai:item/healing_salve");

    public static readonly ContentKey CopperCoinItem = ContentKey.Parse("isekai:item/copper_coin");

    public static readonly ContentKey MoonfallTradingPostMarket = ContentKey.Parse("isekai:market/moonfall_trading_post");

    public static readonly ContentKey MoonfallCommissionsBoard = ContentKey.Parse("isekai:board/moonfall_commissions");

    public static readonly ContentKey MoonfallFactionKey = ContentKey.Parse("isekai:faction/moonfall_village");

    public static readonly ContentKey MeadowSlimeCreature = ContentKey.Parse("isekai:creature/meadow_slime");

    public static readonly ContentKey GoblinScoutCreature = ContentKey.Parse("isekai:creature/goblin_scout");

    public static readonly ContentKey LostCatCreature = ContentKey.Parse("isekai:creature/lost_cat");

    /// <summary>
    /// These four are taken from BuiltInWorldPackIds rather than parsed, so they compare equal to
    /// the built-in pack's keys wherever either name is used.
    /// </summary>
    public static readonly ContentKey MoonberryCrop = BuiltInWorldPackIds.MoonberryCrop;

    public static readonly ContentKey MoonberrySeedItem = BuiltInWorldPackIds.MoonberrySeedItem;

    public static readonly ContentKey MoonberryItem = BuiltInWorldPackIds.MoonberryItem;

    public static readonly ContentKey BambooCulmNode = BuiltInWorldPackIds.BambooCulmNode;

    /// <summary>
    /// The two factories below stamp these keys on each definition they return.
    /// </summary>
    public static readonly ContentKey MeadowSlimeZone = ContentKey.Parse("isekai:zone/moonfall_meadow_slimes");

    public static readonly ContentKey GoblinScoutZone = ContentKey.Parse("isekai:zone/moonfall_hills_goblins");

    /// <summary>
    /// Only the center comes from the caller and every other argument is a constant, so successive
    /// calls differ only in where the zone sits.
    /// </summary>
    public static RegionalPopulationZoneDefinition CreateMeadowSlimeZone(VoxelAddress center)
    {
        return new(
            MeadowSlimeZone,
            MeadowSlimeCreature,
            2,
            5,
            60u,
            120u,
            332094ul,
            center,
            16,
            BuiltInWorldPackIds.MasterySword,
            30);
    }

    /// <summary>
    /// Built the same way as the slime zone, with the goblin keys and its own constants, and the
    /// center is again the only varying input.
    /// </summary>
    public static RegionalPopulationZoneDefinition CreateGoblinScoutZone(VoxelAddress center)
    {
        return new(
            GoblinScoutZone,
            GoblinScoutCreature,
            1,
            3,
            90u,
            120u,
            592657ul,
            center,
            20,
            BuiltInWorldPackIds.MasterySword,
            60);
    }

    /// <summary>
    /// Builds nothing itself: the data tables build the pool for the Moonfall commissions board
    /// key.
    /// </summary>
    public static ECS.CommissionBoardPoolDefinition CreateMoonfallCommissionBoardPool()
    {
        return IsekaiGameplayDataTables.CreateCommissionBoard(MoonfallCommissionsBoard);
    }
}
