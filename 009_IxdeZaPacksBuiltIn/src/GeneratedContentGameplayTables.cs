using System;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Packs.BuiltIn;

/// <summary>
/// The generated rows the gameplay data tables read once at type initialization: the combat
/// profiles of the gameplay packs and the declarations of the Isekai dungeons and their modules.
/// </summary>
internal static class GeneratedContentGameplayTables
{
    /// <summary>
    /// Survival and Isekai each have a default profile, and both count the built-in health stat
    /// that the Basic pack declares.
    /// </summary>
    public static WorldCombatProfile[] CreateCombatProfiles() =>
    [
        new(ContentKey.Parse("survival:combat/default"), BuiltInWorldPackIds.Health),
        new(ContentKey.Parse("isekai:combat/default"), BuiltInWorldPackIds.Health),
    ];

    /// <summary>
    /// Each module is declared alone; each dungeon follows its modules and references them.
    /// </summary>
    public static ContentDeclaration[] CreateDungeonDeclarations()
    {
        ContentKey[] ruinsModules =
        [
            BuiltInWorldPackIds.DungeonModuleEntrance,
            BuiltInWorldPackIds.DungeonModuleCorridor,
            BuiltInWorldPackIds.DungeonModuleFloodedHall,
            BuiltInWorldPackIds.DungeonModulePuzzleGate,
            BuiltInWorldPackIds.DungeonModuleBossArena,
            BuiltInWorldPackIds.DungeonModuleExtraction,
        ];
        var declarations = new ContentDeclaration[ruinsModules.Length + 2];
        for (var i = 0; i < ruinsModules.Length; i++)
            declarations[i] = new ContentDeclaration(ruinsModules[i], ContentKind.DungeonModule, 1, Hash("module|" + ruinsModules[i].Value));
        declarations[ruinsModules.Length] = new ContentDeclaration(BuiltInWorldPackIds.DungeonWhisperingRuins, ContentKind.Dungeon, 1,
            Hash("dungeon|" + BuiltInWorldPackIds.DungeonWhisperingRuins.Value + "|" + BuiltInWorldPackIds.BossAncientRuinGolem.Value), ruinsModules);
        declarations[ruinsModules.Length + 1] = new ContentDeclaration(BuiltInWorldPackIds.DungeonShadowCrag, ContentKind.Dungeon, 1,
            Hash("dungeon|" + BuiltInWorldPackIds.DungeonShadowCrag.Value + "|" + BuiltInWorldPackIds.BossShadowChimera.Value));
        return declarations;
    }

    private static Hash256 Hash(string descriptor) => Hash256.Compute(Encoding.UTF8.GetBytes("ixdeza.isekai.dungeon.v1|" + descriptor));
}
