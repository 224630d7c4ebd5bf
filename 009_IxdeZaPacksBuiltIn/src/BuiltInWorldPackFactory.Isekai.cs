/*
 * Assembles the Isekai world pack and the full list of content declarations it ships. CreateIsekai
 * declares the stats, actions, crops, creatures, growth content, biomes and world generation
 * first. It then lets the ability, settlement and formula parts append theirs, and adds the
 * voxels, items, localization, quests, recipes and dungeons. Order matters near the end. Native
 * voxels are checked against what is already declared before items look for a twin voxel.
 * AddTableContent must see every reference before it declares the missing data-table keys. Natural
 * drops are applied last, to every declaration. The typed arrays built along the way are also
 * passed to the WorldPackDefinition.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Packs.BuiltIn;

public static partial class BuiltInWorldPackFactory
{
    /// <summary>
    /// The voxels of the Isekai palette that have no baked native voxel asset; each comes with its
    /// item under one shared source hash.
    /// </summary>
    private static readonly string[] IsekaiPaletteVoxels =
    {
        "mossy_earth", "bamboo_culm", "bamboo_plank", "bamboo_leaf", "maple_leaf", "shrine_stone", "shrine_timber",
        "vermilion_lacquer", "roof_tile", "paper_wall", "spirit_stone", "spirit_herb", "spirit_ore", "iron_ore", "sulfur_ore",
    };

    /// <summary>The creatures of the Isekai world; only the forest sprite can be bonded.</summary>
    private static readonly ContentKey[] IsekaiCreatures =
    {
        BuiltInWorldPackIds.ForestSpriteCreature, BuiltInWorldPackIds.RoadMimicCreature, BuiltInWorldPackIds.MeadowSlimeCreature,
        BuiltInWorldPackIds.GoblinScoutCreature, BuiltInWorldPackIds.LostCatCreature, BuiltInWorldPackIds.RuinGolemCreature,
        BuiltInWorldPackIds.ShadowChimeraCreature,
    };

    /// <summary>
    /// Declared as biomes and also placed first in the world generation's reference list.
    /// </summary>
    private static readonly ContentKey[] IsekaiBiomes =
    {
        BuiltInWorldPackIds.IsekaiBambooGroveBiome, BuiltInWorldPackIds.IsekaiSwampBiome, BuiltInWorldPackIds.IsekaiSpiritOreCavesBiome,
        BuiltInWorldPackIds.IsekaiOceanBiome, BuiltInWorldPackIds.IsekaiDeepOceanBiome, BuiltInWorldPackIds.IsekaiMossCavesBiome,
        BuiltInWorldPackIds.IsekaiCrystalCavesBiome,
    };

    /// <summary>
    /// The Isekai pack: mana and the four mana actions, the creatures and their interactions, the
    /// native and palette voxels with their items, the Isekai localization, the guild, summoning
    /// and data-table quests, the data-table recipes, the dungeons, the summoning portals and
    /// travel rule, and the Isekai combat profile.
    /// </summary>
    private static WorldPackDefinition CreateIsekai()
    {
        // Isekai reads its combat profile from the shared data tables by key, and that profile's
        // declaration opens the list.
        WorldCombatProfile combat = BuiltInGameplayDataTables.GetCombatProfile(ContentKey.Parse("isekai:combat/default"));
        WorldPackManifest manifest = CreateGameplayManifest(BuiltInWorldPackIds.Isekai, VersionOne);
        // The mana hash below is a literal "isekai:mana|0|100|100", not built from this object.
        // Changing these numbers needs the same change in that string.
        WorldStatDefinition mana = new(BuiltInWorldPackIds.Mana, 0, 100, 100);
        // Each action gives stat, delta and required minimum. For example, DefeatMonster needs at
        // least 20 mana and takes 20, and Meditate adds 10 with no minimum.
        WorldActionDefinition[] actions =
        {
            new(BuiltInWorldPackIds.Meditate, BuiltInWorldPackIds.Mana, 10, 0),
            new(BuiltInWorldPackIds.WeakenMonster, BuiltInWorldPackIds.Mana, -10, 10),
            new(BuiltInWorldPackIds.DefeatMonster, BuiltInWorldPackIds.Mana, -20, 20),
            new(BuiltInWorldPackIds.FormForestSpriteBond, BuiltInWorldPackIds.Mana, -30, 30),
            // The crop care actions: the gentle rain a formula calls down, and tending a berry bush.
            new(BuiltInWorldPackIds.GentleRainCropCareAction, BuiltInWorldPackIds.Mana, -5, 5),
            new(BuiltInWorldPackIds.MoonberryCareAction, BuiltInWorldPackIds.Mana, -2, 2),
        };
        // Stage duration is 1_200 ticks, which is 60 s at 20 ticks a second. Rice yields 1 to 3
        // and moonberry 1 to 2. Only moonberry regrows after harvest.
        CropDefinition[] crops =
        {
            new(BuiltInWorldPackIds.RiceCrop, BuiltInWorldPackIds.RiceSeedItem, BuiltInWorldPackIds.PolishedRiceItem, 1_200,
                new[] { BuiltInWorldPackIds.GentleRainCropCareAction }, 1, 3),
            new(BuiltInWorldPackIds.MoonberryCrop, BuiltInWorldPackIds.MoonberrySeedItem, BuiltInWorldPackIds.MoonberryItem, 1_200,
                new[] { BuiltInWorldPackIds.MoonberryCareAction }, 1, 2, default, default, regrowsAfterHarvest: true),
        };
        List<ContentDeclaration> declarations = new() { combat.CreateDeclaration(), new ContentDeclaration(mana.Key, ContentKind.Stat, 1, SourceHash("isekai:mana|0|100|100")) };
        foreach (WorldActionDefinition action in actions)
            declarations.Add(new ContentDeclaration(action.Key, ContentKind.Action, 1,
                SourceHash(action.Key.Value + "|" + action.StatKey.Value + "|" + action.StatDelta + "|" + action.RequiredMinimum), action.StatKey));
        foreach (CropDefinition crop in crops)
        {
            // References list the care actions first, then seed and output. The descriptor joins
            // them in that order.
            List<ContentKey> references = new(crop.AcceptedCareActionKeys) { crop.SeedKey, crop.OutputKey };
            declarations.Add(new ContentDeclaration(crop.Key, ContentKind.Crop, 1, SourceHash(crop.Key.Value + "|" + string.Join(",", references) + "|" +
                crop.StageDurationTicks + "|" + crop.MinimumYield + "|" + crop.MaximumYield + "|" + crop.RegrowsAfterHarvest), references.ToArray()));
        }
        List<WorldCreatureInteractionDefinition> interactions = new();
        foreach (ContentKey creature in IsekaiCreatures)
        {
            // Only the forest sprite is bondable. Every creature shares the same weaken and defeat
            // actions and the numbers 10, 4 and 3.
            bool bond = creature == BuiltInWorldPackIds.ForestSpriteCreature;
            interactions.Add(new WorldCreatureInteractionDefinition(creature, BuiltInWorldPackIds.WeakenMonster, BuiltInWorldPackIds.DefeatMonster, 10, 4, 3, bond));
            // The hash repeats 10|4|3 as a literal, so it must be kept in step with the
            // constructor arguments above.
            declarations.Add(new ContentDeclaration(creature, ContentKind.Creature, 1, SourceHash(creature.Value + "|10|4|3|" + bond),
                BuiltInWorldPackIds.WeakenMonster, BuiltInWorldPackIds.DefeatMonster));
        }

        // The attributes, masteries and unlocks a character grows through.
        WorldAttributeDefinition[] attributes =
        {
            new(BuiltInWorldPackIds.VitalityAttribute, 10), new(BuiltInWorldPackIds.TechniqueAttribute, 10), new(BuiltInWorldPackIds.FocusAttribute, 10),
        };
        foreach (WorldAttributeDefinition attribute in attributes)
            declarations.Add(new ContentDeclaration(attribute.Key, ContentKind.Attribute, 1, SourceHash(attribute.Key.Value + "|" + attribute.MaximumRank)));
        List<MasteryDefinition> masteries = new();
        foreach (ContentKey mastery in new[]
        {
            BuiltInWorldPackIds.MasterySword, BuiltInWorldPackIds.MasteryBow, BuiltInWorldPackIds.MasteryArcaneFormula, BuiltInWorldPackIds.MasteryGathering,
            BuiltInWorldPackIds.MasteryFarming, BuiltInWorldPackIds.MasteryCrafting, BuiltInWorldPackIds.MasteryExploration,
        })
        {
            // Every mastery gets the same four thresholds, and the hash literal repeats them.
            masteries.Add(new MasteryDefinition(mastery, new long[] { 100, 300, 600, 1_000 }, 10, 50));
            declarations.Add(new ContentDeclaration(mastery, ContentKind.Mastery, 1, SourceHash(mastery.Value + "|100,300,600,1000|10|50")));
        }
        List<PermanentUnlockDefinition> unlocks = new()
        {
            new(BuiltInWorldPackIds.KnowledgeGuildLesson, PermanentUnlockKind.Knowledge),
            new(BuiltInWorldPackIds.KnowledgeGuidedShot, PermanentUnlockKind.Knowledge),
            new(BuiltInWorldPackIds.TitleMoonfallHelper, PermanentUnlockKind.Title),
        };
        // The station research the workshops teach.
        foreach (ContentKey knowledge in IsekaiResearchContent.Knowledge) unlocks.Add(new PermanentUnlockDefinition(knowledge, PermanentUnlockKind.Knowledge));
        // A title unlock is declared as a Title, and every other unlock as Knowledge.
        foreach (PermanentUnlockDefinition unlock in unlocks)
            declarations.Add(new ContentDeclaration(unlock.Key, unlock.Kind == PermanentUnlockKind.Title ? ContentKind.Title : ContentKind.Knowledge, 1, SourceHash(unlock.Key.Value)));
        foreach (ContentKey biome in IsekaiBiomes) declarations.Add(new ContentDeclaration(biome, ContentKind.Biome, 1, SourceHash(biome.Value)));
        // The generation references the biomes it selects, those its flora grows in, and the palette and native voxels
        // the Isekai world contributes.
        List<ContentKey> worldReferences = new(IsekaiBiomes);
        // Flora biomes and native voxels are skipped when already present. The palette voxels are
        // added without that check.
        foreach (ContentKey biome in IsekaiFloraContent.BiomeKeys())
            if (!worldReferences.Contains(biome)) worldReferences.Add(biome);
        foreach (string name in IsekaiPaletteVoxels) worldReferences.Add(ContentKey.Parse("isekai:voxel/" + name));
        foreach (IsekaiNativeVoxelEntry voxel in IsekaiNativeVoxelAssets.Assets)
            if (!worldReferences.Contains(voxel.Key)) worldReferences.Add(voxel.Key);
        declarations.Add(new ContentDeclaration(BuiltInWorldPackIds.IsekaiWorldGeneration, ContentKind.WorldGeneration, 1,
            SourceHash(BuiltInWorldPackIds.IsekaiWorldGeneration.Value + "|" + BuiltInCreatureSpawns.SourceHash(BuiltInWorldPackIds.Isekai, BuiltInWorldPackIds.IsekaiWorldGeneration)), worldReferences.ToArray()));

        // These three calls append their own declarations to the shared list and return the typed
        // definitions through out parameters.
        AddIsekaiAbilities(declarations, out AbilityDefinition[] abilities, out AbilityEffectDefinition[] effects, out StatusEffectDefinition[] statuses);
        AddIsekaiSettlements(declarations, out GatheringNodeDefinition[] nodes, out MarketDefinition[] markets, out SettlementDefinition[] settlements);
        AbilityFormulaPieceDefinition[] pieces = AddIsekaiFormulaPieces(declarations);

        // Palette voxels are declared with their items here, before the declared set is built, so
        // they count as already declared below.
        foreach (string name in IsekaiPaletteVoxels)
            AddIsekaiVoxelPair(declarations, ContentKey.Parse("isekai:voxel/" + name), ContentKey.Parse("isekai:item/" + name), name);
        // declared.Add returns false for a key already declared, so a native voxel that the
        // palette or an earlier part already declared is skipped, not duplicated.
        HashSet<ContentKey> declared = new();
        foreach (ContentDeclaration declaration in declarations) declared.Add(declaration.Key);
        foreach (IsekaiNativeVoxelEntry voxel in IsekaiNativeVoxelAssets.Assets)
            if (declared.Add(voxel.Key)) AddIsekaiNaturalVoxel(declarations, voxel.Key);
        // Only isekai:item/ assets not yet declared are taken, and each one is added to declared
        // as it goes.
        foreach (BuiltInAssetEntry item in BuiltInNativeItemAssets.Assets)
        {
            if (!item.Key.Value.StartsWith("isekai:item/", StringComparison.Ordinal) || !declared.Add(item.Key)) continue;
            // The twin swaps ":item/" for ":voxel/", so "isekai:item/iron_ore" points to
            // "isekai:voxel/iron_ore". The item references it only if that voxel is declared. This
            // is why native voxels are handled before this loop.
            ContentKey twin = ContentKey.Parse(item.Key.Value.Replace(":item/", ":voxel/"));
            // A furniture item places its piece's north voxel, which the placement turns to the player's facing.
            foreach (IsekaiFurnitureContent.Piece piece in IsekaiFurnitureContent.Pieces)
                if (piece.Item == item.Key) twin = piece.Voxel(0);
            declarations.Add(BuiltInNativeItemDefinitions.Apply(declared.Contains(twin)
                ? new ContentDeclaration(item.Key, ContentKind.Item, 1, item.SourceHash, twin)
                : new ContentDeclaration(item.Key, ContentKind.Item, 1, item.SourceHash)));
        }

        LocalizationTableDefinition[] tables = BuiltInLocalizationCatalog.CreateIsekaiTables();
        foreach (LocalizationTableDefinition table in tables) declarations.Add(LocalizationDeclaration(table));

        // The table quests come first, then the guild's first commission, whose outcomes,
        // technique and faction are declared just after it.
        List<WorldQuestDefinition> quests = new(BuiltInGameplayDataTables.CreateIsekaiQuests());
        quests.Add(new WorldQuestDefinition(BuiltInWorldPackIds.GuildFirstCommissionQuest,
            new[] { BuiltInWorldPackIds.DefeatMonsterOutcome, BuiltInWorldPackIds.PacifyMonsterOutcome },
            BuiltInWorldPackIds.ArcaneWardTechnique, BuiltInWorldPackIds.MoonfallAdventurersGuildFaction, 1, 1));
        foreach (WorldQuestDefinition quest in quests) declarations.Add(BuiltInGameplayDataTables.CreateQuestDeclaration(quest));
        declarations.Add(new ContentDeclaration(BuiltInWorldPackIds.DefeatMonsterOutcome, ContentKind.QuestOutcome, 1, SourceHash(BuiltInWorldPackIds.DefeatMonsterOutcome.Value)));
        declarations.Add(new ContentDeclaration(BuiltInWorldPackIds.PacifyMonsterOutcome, ContentKind.QuestOutcome, 1, SourceHash(BuiltInWorldPackIds.PacifyMonsterOutcome.Value)));
        declarations.Add(new ContentDeclaration(BuiltInWorldPackIds.ArcaneWardTechnique, ContentKind.Technique, 1, SourceHash(BuiltInWorldPackIds.ArcaneWardTechnique.Value)));
        declarations.Add(new ContentDeclaration(BuiltInWorldPackIds.MoonfallAdventurersGuildFaction, ContentKind.Faction, 1, SourceHash(BuiltInWorldPackIds.MoonfallAdventurersGuildFaction.Value)));
        // The summoning quest is added after the declaration loop above, so its declaration comes
        // from CreateDeclarations together with the portals.
        WorldQuestDefinition summoning = IsekaiSummoningContent.CreateQuest();
        IReadOnlyList<WorldPortalDefinition> portals = IsekaiSummoningContent.CreatePortals();
        quests.Add(summoning);
        declarations.AddRange(IsekaiSummoningContent.CreateDeclarations(summoning, portals));

        // The table recipes come first, then the salve made at the apothecary table and the
        // forge's gold block. The gold block recipe's key comes from ReplacementFor.
        List<CraftingRecipeDefinition> recipes = new(BuiltInGameplayDataTables.CreateIsekaiCraftingRecipes())
        {
            new(BuiltInWorldPackIds.HealingSalveRecipe, new[] { new CraftingIngredient(BuiltInWorldPackIds.SpiritHerbItem, 2) },
                BuiltInWorldPackIds.HealingSalveItem, requiredStationKey: BuiltInWorldPackIds.ApothecaryTableVoxel, requiredStationTier: 1),
            // The built-in gold block, smelted at the forge (it supersedes the station-less built_in:recipe/gold_block).
            new(IsekaiMaterialContent.ReplacementFor(BuiltInCraftingContent.GoldBlockRecipeKey), new[]
            {
                new CraftingIngredient(BuiltInCraftingContent.GoldOreItemKey, 4), new CraftingIngredient(BuiltInCraftingContent.CoalItemKey, 1),
            }, BuiltInCraftingContent.GoldBlockItemKey, requiredStationKey: BuiltInWorldPackIds.ForgeVoxel),
        };
        // Furniture is joined from planks at the carpenter's bench; roof slopes come four to a
        // craft from their material, at the station the material names.
        foreach (IsekaiFurnitureContent.Piece piece in IsekaiFurnitureContent.Pieces)
            recipes.Add(new CraftingRecipeDefinition(piece.Recipe, new[] { new CraftingIngredient(piece.Plank, piece.PlankCost) }, piece.Item,
                requiredStationKey: IsekaiFurnitureContent.Station));
        // SlopesPerCraft is the output count of a roof recipe.
        foreach (IsekaiRoofContent.Material material in IsekaiRoofContent.Materials)
            recipes.Add(new CraftingRecipeDefinition(material.Recipe, new[] { new CraftingIngredient(material.Ingredient, material.IngredientQuantity) }, material.Item,
                IsekaiRoofContent.SlopesPerCraft, requiredStationKey: material.Station));
        foreach (CraftingRecipeDefinition recipe in recipes) declarations.Add(BuiltInCraftingContent.CreateDeclaration(recipe));
        foreach (ContentKey dungeon in new[]
        {
            BuiltInWorldPackIds.DungeonModuleEntrance, BuiltInWorldPackIds.DungeonModuleCorridor, BuiltInWorldPackIds.DungeonModuleFloodedHall,
            BuiltInWorldPackIds.DungeonModulePuzzleGate, BuiltInWorldPackIds.DungeonModuleBossArena, BuiltInWorldPackIds.DungeonModuleExtraction,
            BuiltInWorldPackIds.DungeonWhisperingRuins, BuiltInWorldPackIds.DungeonShadowCrag,
        })
            declarations.Add(BuiltInGameplayDataTables.CreateIsekaiDungeonDeclaration(dungeon));
        // This runs after every other declaration so it can see all their references. It runs
        // before the natural-drop pass so the table content it adds passes through that pass as
        // well.
        AddTableContent(declarations);
        // Each declaration is replaced in place by what BuiltInNaturalDrops.Apply returns.
        for (int index = 0; index < declarations.Count; index++) declarations[index] = BuiltInNaturalDrops.Apply(declarations[index]);

        // The typed lists handed over here match what was declared, and summoning is included
        // because it was added to quests.
        return new WorldPackDefinition(manifest, declarations, new[] { mana }, actions, quests, interactions,
            abilities, effects, statuses, localizationTables: tables, attributes: attributes, masteries: masteries, unlocks: unlocks,
            crops: crops, gatheringNodes: nodes, craftingRecipes: recipes, formulaPieces: pieces, markets: markets, settlements: settlements, combatProfile: combat, portals: portals,
            travelRules: new[] { IsekaiSummoningContent.CreateTravelRule(portals) });
    }

    /// <summary>
    /// The data tables name their items, stations, outcomes, techniques and factions by dotted
    /// paths under the pack namespace ("isekai:item.ingot.iron"). Each such key that a
    /// declaration of the pack references, and that the pack does not declare itself, is declared
    /// here under the kind its first segment names.
    /// </summary>
    private static void AddTableContent(List<ContentDeclaration> declarations)
    {
        // Starts from every key already declared. declared.Add then removes repeats, so a table
        // key referenced by several declarations is collected only once.
        HashSet<ContentKey> declared = new();
        foreach (ContentDeclaration declaration in declarations) declared.Add(declaration.Key);
        List<ContentKey> missing = new();
        foreach (ContentDeclaration declaration in declarations)
            foreach (ContentKey reference in declaration.References)
                if (IsTableKey(reference) && declared.Add(reference)) missing.Add(reference);
        // Sorting gives the added declarations a fixed order, whatever order the references were
        // found in.
        missing.Sort();
        foreach (ContentKey key in missing)
        {
            // For example, "isekai:item.ingot.iron" gives the path "item.ingot.iron" and the
            // category "item", which maps to Item. Its hash is taken from
            // "table/isekai:item.ingot.iron".
            string path = key.Value.Substring(key.Value.IndexOf(':') + 1);
            string category = path.Substring(0, path.IndexOf('.'));
            // A station is declared as a Voxel. Any other category stops the pack from being
            // built.
            ContentKind kind = category switch
            {
                "item" => ContentKind.Item,
                "station" => ContentKind.Voxel,
                "outcome" => ContentKind.QuestOutcome,
                "technique" => ContentKind.Technique,
                "faction" => ContentKind.Faction,
                _ => throw new InvalidOperationException("Data table key names no known content category: " + key.Value)
            };
            declarations.Add(new ContentDeclaration(key, kind, 1, SourceHash("table/" + key.Value)));
        }
    }

    /// <summary>A dotted table path has no slash and at least one dot after the namespace.</summary>
    private static bool IsTableKey(ContentKey key)
    {
        // If there is no ':', IndexOf gives -1, so the whole value is used as the path.
        string path = key.Value.Substring(key.Value.IndexOf(':') + 1);
        // "isekai:item/iron_ore" fails because it has a slash. A path beginning with a dot fails
        // because the dot must come after the first character.
        return path.IndexOf('/') < 0 && path.IndexOf('.') > 0;
    }
}
