/*
 * Builds the Isekai gathering nodes, markets and settlements, and appends a declaration for each.
 * Each declaration has a source hash of its fields and references the content it depends on. Nodes
 * reference their yield item, and their tool and mastery when those are set. Markets reference the
 * items they trade. Settlements reference their owning faction and the market they keep. The three
 * arrays go back to CreateIsekai through out parameters, so its pack definition holds the same
 * objects that were declared.
 */
using System.Collections.Generic;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.BuiltIn;

public static partial class BuiltInWorldPackFactory
{
    /// <summary>
    /// The gathering nodes of the Isekai world, and the three settlements of the Moonfall guild
    /// with the market each keeps.
    /// </summary>
    private static void AddIsekaiSettlements(List<ContentDeclaration> declarations, out GatheringNodeDefinition[] nodes,
        out MarketDefinition[] markets, out SettlementDefinition[] settlements)
    {
        // Respawn at 1_200 ticks is 60 s, and spirit ore's 2_400 is 120 s. Only spirit ore names a
        // tool, the pickaxe.
        nodes = new GatheringNodeDefinition[]
        {
            new(BuiltInWorldPackIds.SpiritHerbNode, BuiltInWorldPackIds.SpiritHerbItem, maxStock: 3, respawnDurationTicks: 1_200, maximumYield: 2,
                associatedMasteryKey: BuiltInWorldPackIds.MasteryGathering),
            new(BuiltInWorldPackIds.SpiritOreNode, BuiltInWorldPackIds.SpiritOreItem, BuiltInCraftingContent.PickaxeItemKey, 1, 2, 2_400,
                associatedMasteryKey: BuiltInWorldPackIds.MasteryGathering),
            new(BuiltInWorldPackIds.BambooCulmNode, BuiltInWorldPackIds.BambooCulmItem, maxStock: 4, respawnDurationTicks: 1_200, maximumYield: 2,
                associatedMasteryKey: BuiltInWorldPackIds.MasteryGathering),
        };
        // Each market gives initial, target and maximum currency, then its commodities. Each
        // commodity gives base price, initial stock, target stock and maximum stock. The 10 in
        // each market is not part of the hash.
        markets = new MarketDefinition[]
        {
            new(BuiltInWorldPackIds.MoonfallTradingPostMarket, 500, 500, 2_000, 10, new MarketCommodityDefinition[]
            {
                new(BuiltInWorldPackIds.RiceSeedItem, 2, 32, 32, 64),
                new(BuiltInWorldPackIds.HealingSalveItem, 12, 4, 4, 16),
                new(BuiltInWorldPackIds.SpiritHerbItem, 4, 8, 8, 32),
            }),
            new(BuiltInWorldPackIds.MarketPineRidge, 300, 300, 1_000, 10, new MarketCommodityDefinition[]
            {
                new(BuiltInWorldPackIds.MoonberrySeedItem, 3, 16, 16, 32),
                new(BuiltInWorldPackIds.MapleLogItem, 3, 16, 16, 64),
            }),
            new(BuiltInWorldPackIds.MarketRiverbend, 300, 300, 1_000, 10, new MarketCommodityDefinition[]
            {
                new(ContentKey.Parse("isekai:item/raw_fish"), 3, 8, 8, 32),
                new(BuiltInWorldPackIds.BambooCulmItem, 2, 16, 16, 64),
            }),
        };
        // Each settlement owns exactly one market, and all three belong to the Moonfall guild.
        settlements = new SettlementDefinition[]
        {
            new(BuiltInWorldPackIds.SettlementMoonfall, SettlementTier.Town, BuiltInWorldPackIds.MoonfallAdventurersGuildFaction,
                SettlementServiceKind.GuildHall | SettlementServiceKind.Marketplace | SettlementServiceKind.CraftingStation | SettlementServiceKind.Tavern,
                BuiltInWorldPackIds.MoonfallTradingPostMarket),
            new(BuiltInWorldPackIds.SettlementPineRidge, SettlementTier.Village, BuiltInWorldPackIds.MoonfallAdventurersGuildFaction,
                SettlementServiceKind.Marketplace | SettlementServiceKind.Farmland, BuiltInWorldPackIds.MarketPineRidge),
            new(BuiltInWorldPackIds.SettlementRiverbend, SettlementTier.Village, BuiltInWorldPackIds.MoonfallAdventurersGuildFaction,
                SettlementServiceKind.Marketplace | SettlementServiceKind.Farmland, BuiltInWorldPackIds.MarketRiverbend),
        };
        foreach (GatheringNodeDefinition node in nodes)
        {
            // The yield item always comes first, then tool and mastery when they are valid. The
            // same order is joined into the hash.
            List<ContentKey> references = new() { node.YieldItemKey };
            if (node.RequiredToolKey.IsValid) references.Add(node.RequiredToolKey);
            if (node.AssociatedMasteryKey.IsValid) references.Add(node.AssociatedMasteryKey);
            declarations.Add(new ContentDeclaration(node.Key, ContentKind.GatheringNode, 1, SourceHash(node.Key.Value + "|" + string.Join(",", references) + "|" +
                node.RequiredToolTier + "|" + node.MaxStock + "|" + node.RespawnDurationTicks + "|" + node.MinimumYield + "|" + node.MaximumYield), references.ToArray()));
        }
        foreach (MarketDefinition market in markets)
        {
            List<ContentKey> references = new();
            List<string> terms = new();
            foreach (MarketCommodityDefinition commodity in market.Commodities)
            {
                references.Add(commodity.ItemKey);
                // Each term reads like "isekai:item/raw_fish=3/8/8/32", so changing any price or
                // stock changes the market's hash.
                terms.Add(commodity.ItemKey.Value + "=" + commodity.BasePrice + "/" + commodity.InitialStock + "/" + commodity.TargetStock + "/" + commodity.MaxStock);
            }
            declarations.Add(new ContentDeclaration(market.Key, ContentKind.Market, 1, SourceHash(market.Key.Value + "|" + market.InitialCurrency + "|" +
                market.TargetCurrency + "|" + market.MaxCurrency + "|" + string.Join(",", terms)), references.ToArray()));
        }
        // MarketKey is nullable and is read with .Value, so every settlement built here must name
        // a market.
        foreach (SettlementDefinition settlement in settlements)
            declarations.Add(new ContentDeclaration(settlement.Key, ContentKind.Settlement, 1, SourceHash(settlement.Key.Value + "|" + settlement.Tier + "|" +
                settlement.OwningFactionKey.Value + "|" + settlement.AvailableServices + "|" + settlement.MarketKey), settlement.OwningFactionKey, settlement.MarketKey!.Value));
    }
}
