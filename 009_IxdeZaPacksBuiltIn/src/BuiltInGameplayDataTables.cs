/*
 * Holds fixed quest, crafting, combat and dungeon data for two packs and turns these rows into
 * definitions on request. Combat profiles and dungeon declarations come from generated tables
 * once, when the type initializes, and are then looked up by key. Quest and crafting rows are
 * written out here and materialized into fresh read-only lists on each call. A quest definition
 * can be passed to CreateQuestDeclaration, which hashes a fixed binary encoding of its fields and
 * lists the keys it references as sorted dependencies. Static fields initialize in textual order,
 * so a table built from other tables must stay below them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Packs.BuiltIn;

/// <summary>
/// Immutable, content-authored gameplay data for the deterministic built-in
/// Isekai runtime.
/// </summary>
internal static partial class BuiltInGameplayDataTables
{
    /// <summary>
    /// Built once at type initialization; GetCombatProfile searches this array.
    /// </summary>
    private static readonly WorldCombatProfile[] CombatProfiles =
        GeneratedContentGameplayTables.CreateCombatProfiles();
    /// <summary>
    /// Each row holds a quest key, its outcome keys, a technique key, a faction key and two
    /// integers; Materialize turns a row into a WorldQuestDefinition.
    /// </summary>
    private static readonly QuestRow[] IsekaiQuestRows =
    [
        new(
            Isekai("world.isekai.quest.slime_purification"),
            [Isekai("outcome.isekai.quest.slime_purification")],
            Isekai("technique.kyouka_suigetsu"),
            Isekai("faction.walpurgis_guild"),
            6, 1),
        new(
            Isekai("world.isekai.quest.ant_monster_extermination"),
            [Isekai("outcome.isekai.quest.ant_monster_extermination")],
            Isekai("technique.benimaru_flame_control"),
            Isekai("faction.whirlpool_brotherhood"),
            18, 2),
        new(
            Isekai("world.isekai.quest.orc_village_liberation"),
            [Isekai("outcome.isekai.quest.orc_village_liberation")],
            Isekai("technique.ranga_dual_god_weapons"),
            Isekai("faction.united_orc_tribe"),
            34, 3),
    ];
    private static readonly CraftingRecipeRow[] IsekaiCraftingRows =
    [
        new(Isekai("recipe.adamantite_greatsword"), new Dictionary<ContentKey, int>
            {
                [Isekai("item.adamantite")] = 3,
                [Isekai("item.ingot.iron")] = 2
            },
            Isekai("item.weapon.greatsword_adamantite"), 1, 30,
            Isekai("station.workshop.isekai"), 2, 4),
        new(Isekai("recipe.mitrils_spirit_staff"), new Dictionary<ContentKey, int>
            {
                [Isekai("item.mitorisu_mithril")] = 2,
                [Isekai("item.diablos_fragment")] = 1,
                [Isekai("item.adamantite")] = 1
            },
            Isekai("item.weapon.staff_mithril"), 1, 42,
            Isekai("station.workshop.mastercraft"), 3, 6),
        new(Isekai("recipe.goblin_workshop_kit"), new Dictionary<ContentKey, int>
            {
                [Isekai("item.ingot.iron")] = 2,
                [Isekai("item.wood_log")] = 3,
                [Isekai("item.herb_minor")] = 2
            },
            Isekai("item.kit.building_goblin"), 1, 8,
            Isekai("station.workshop.isekai"), 1, 30),
    ];
    /// <summary>
    /// Keys here use the survival namespace, so survival:item.wood_log stays distinct from
    /// isekai:item.wood_log even though the dotted names match.
    /// </summary>
    private static readonly CraftingRecipeRow[] SurvivalCraftingRows =
    [
        new(Survival("recipe.survival_hearth_kit"), new Dictionary<ContentKey, int>
            {
                [Survival("item.stone")] = 3,
                [Survival("item.wood_log")] = 3,
                [Survival("item.fiber")] = 2
            },
            Survival("item.kit.building_hearth"), 1, 5,
            Survival("station.workshop.survival"), 1, 25),
        new(Survival("recipe.survival_watch_sanctuary_kit"), new Dictionary<ContentKey, int>
            {
                [Survival("item.stone")] = 4,
                [Survival("item.hide")] = 2,
                [Survival("item.wood_log")] = 2,
                [Survival("item.herb_minor")] = 2
            },
            Survival("item.kit.building_watch_sanctuary"), 1, 25,
            Survival("station.workshop.survival"), 2, 20),
        new(Survival("recipe.survival_field_smelt"), new Dictionary<ContentKey, int>
            {
                [Survival("item.ore_iron")] = 2,
                [Survival("item.stone")] = 1
            },
            Survival("item.ingot.iron"), 1, 15,
            Survival("station.workshop.survival"), 1, 20),
    ];
    /// <summary>
    /// Must stay below both source arrays, because static initializers run in textual order and
    /// moving this line above them would concatenate arrays that are still null. The result holds
    /// the three Isekai rows followed by the three survival rows, six in all.
    /// </summary>
    private static readonly CraftingRecipeRow[] SharedCraftingRows = IsekaiCraftingRows
        .Concat(SurvivalCraftingRows)
        .ToArray();
    private static readonly ContentDeclaration[] IsekaiDungeonDeclarations =
        GeneratedContentGameplayTables.CreateDungeonDeclarations();

    /// <summary>
    /// The rows name their content by dotted keys ("item.ingot.iron") under the namespace of the
    /// pack whose table holds them.
    /// </summary>
    private static ContentKey Isekai(string dotted) => ContentKey.Parse("isekai:" + dotted);

    /// <summary>
    /// For example, Survival("item.stone") parses "survival:item.stone".
    /// </summary>
    private static ContentKey Survival(string dotted) => ContentKey.Parse("survival:" + dotted);

    public static WorldCombatProfile GetCombatProfile(ContentKey key)
    {
        // Single throws when no profile has the key or when more than one does, so an unknown key
        // fails instead of yielding a default.
        return CombatProfiles.Single(profile => profile.Key == key);
    }

    public static IReadOnlyList<WorldQuestDefinition> CreateIsekaiQuests()
    {
        // A new array is built on each call and wrapped read-only, so callers never alter the row
        // table; the order matches IsekaiQuestRows.
        var quests = new WorldQuestDefinition[IsekaiQuestRows.Length];
        for (var i = 0; i < quests.Length; i++)
        {
            quests[i] = IsekaiQuestRows[i].Materialize();
        }

        return Array.AsReadOnly(quests);
    }

    public static IReadOnlyList<CraftingRecipeDefinition> CreateIsekaiCraftingRecipes()
    {
        return MaterializeRecipes(IsekaiCraftingRows);
    }

    public static IReadOnlyList<CraftingRecipeDefinition> CreateSurvivalCraftingRecipes()
    {
        return MaterializeRecipes(SurvivalCraftingRows);
    }

    public static IReadOnlyList<CraftingRecipeDefinition> CreateSharedCraftingRecipes()
    {
        return MaterializeRecipes(SharedCraftingRows);
    }

    public static ContentDeclaration CreateIsekaiDungeonDeclaration(ContentKey key)
    {
        // An invalid key is rejected as a caller error before the search, separately from the
        // missing-declaration case below.
        if (!key.IsValid)
        {
            throw new ArgumentException("Dungeon content key must be valid.", nameof(key));
        }

        // A linear scan that returns the first declaration whose key matches.
        for (var i = 0; i < IsekaiDungeonDeclarations.Length; i++)
        {
            if (IsekaiDungeonDeclarations[i].Key == key)
            {
                return IsekaiDungeonDeclarations[i];
            }
        }

        // Reaching this line means the key is valid but the generated table has no declaration for
        // it, which is reported as an invalid state.
        throw new InvalidOperationException(
            "Generated Isekai dungeon declaration is missing: " + key.Value);
    }

    public static ContentDeclaration CreateQuestDeclaration(WorldQuestDefinition quest)
    {
        if (quest is null)
        {
            throw new ArgumentNullException(nameof(quest));
        }

        // Dependencies are collected in the same pass that encodes the fields, in the order
        // outcomes, technique, faction.
        var dependencies = new List<ContentKey>();
        Hash256 contentHash;
        using (var stream = new MemoryStream())
        {
            // leaveOpen keeps the stream usable after the writer is disposed. Disposing the writer
            // at the end of this block flushes its bytes before ToArray reads them.
            using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true))
            {
                // The format tag is hashed first, so a changed tag gives a different hash for
                // identical quest data.
                writer.Write("ixdeza.isekai.quest.v1");
                writer.Write(quest.Key.Value);
                // Writing the outcome count before the outcome strings keeps the encoding
                // unambiguous; BinaryWriter also length-prefixes each string.
                writer.Write(quest.Outcomes.Count);
                foreach (var outcomeKey in quest.Outcomes)
                {
                    writer.Write(outcomeKey.Value);
                    dependencies.Add(outcomeKey);
                }

                writer.Write(quest.RewardTechniqueKey.Value);
                dependencies.Add(quest.RewardTechniqueKey);
                writer.Write(quest.ReputationFactionKey.Value);
                dependencies.Add(quest.ReputationFactionKey);
                writer.Write(quest.ReputationReward);
                writer.Write(quest.AttributePointReward);
            }

            contentHash = Hash256.Compute(stream.ToArray());
        }

        // The set drops repeated keys, such as an outcome key that is also used as the faction
        // key.
        var orderedDependencies = new HashSet<ContentKey>(dependencies);
        var dependencyArray = new ContentKey[orderedDependencies.Count];
        orderedDependencies.CopyTo(dependencyArray);
        // HashSet enumeration order is unspecified, so sorting by ordinal Value gives a stable
        // order. For example, isekai:faction... sorts before isekai:outcome..., which sorts before
        // isekai:technique....
        Array.Sort(dependencyArray, (a, b) => StringComparer.Ordinal.Compare(a.Value, b.Value));

        return new ContentDeclaration(
            quest.Key,
            ContentKind.QuestDefinition,
            1,
            contentHash,
            dependencyArray);
    }

    private static IReadOnlyList<CraftingRecipeDefinition> MaterializeRecipes(
        CraftingRecipeRow[] rows)
    {
        var recipes = new CraftingRecipeDefinition[rows.Length];
        // The set catches duplicate keys. The first repeat throws and no list is returned, even if
        // earlier rows were already materialized.
        var seen = new HashSet<ContentKey>();
        for (var i = 0; i < rows.Length; i++)
        {
            if (!seen.Add(rows[i].Key))
            {
                throw new InvalidOperationException(
                    "Crafting data table contains duplicate key: " + rows[i].Key.Value);
            }

            recipes[i] = rows[i].Materialize();
        }

        // The list wraps a fresh array read-only and keeps the rows in table order.
        return Array.AsReadOnly(recipes);
    }
}
