/*
 * Gives the Isekai pack fixed names for its dungeon content, plus factory methods that build the
 * definitions. Every key field re-exposes an identifier from BuiltInWorldPackIds. Every Create
 * method passes one of those keys (or no key, for modules) to IsekaiGameplayDataTables and returns
 * what it builds. No data lives in this class, so changing a definition means changing the data
 * tables. Changing an identifier in BuiltInWorldPackIds changes the key here as well.
 */
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Packs.Isekai.Runtime
{
    public static class IsekaiDungeonCatalog
    {
        public static readonly ContentKey DungeonKey = BuiltInWorldPackIds.DungeonWhisperingRuins;
        public static readonly ContentKey EntranceLandmarkKey = BuiltInWorldPackIds.LandmarkWhisperingRuinsEntrance;
        public static readonly ContentKey ModuleEntranceKey = BuiltInWorldPackIds.DungeonModuleEntrance;
        public static readonly ContentKey ModuleCorridorKey = BuiltInWorldPackIds.DungeonModuleCorridor;
        public static readonly ContentKey ModuleFloodedHallKey = BuiltInWorldPackIds.DungeonModuleFloodedHall;
        public static readonly ContentKey ModulePuzzleGateKey = BuiltInWorldPackIds.DungeonModulePuzzleGate;
        public static readonly ContentKey ModuleBossArenaKey = BuiltInWorldPackIds.DungeonModuleBossArena;
        public static readonly ContentKey ModuleExtractionChambersKey = BuiltInWorldPackIds.DungeonModuleExtraction;
        /// <summary>
        /// The boss and creature keys have no factory in this class; only dungeons, modules,
        /// collapse profiles and the commission are built here.
        /// </summary>
        public static readonly ContentKey BossKey = BuiltInWorldPackIds.BossAncientRuinGolem;
        public static readonly ContentKey BossCreatureKey = BuiltInWorldPackIds.RuinGolemCreature;
        public static readonly ContentKey StandardCollapseProfileKey = BuiltInWorldPackIds.CollapseProfileStandard;
        public static readonly ContentKey AcceleratedCollapseProfileKey = BuiltInWorldPackIds.CollapseProfileAccelerated;
        public static readonly ContentKey ExpeditionCommissionKey = BuiltInWorldPackIds.CommissionDungeonExpedition;
        public static readonly ContentKey ShadowCragDungeonKey = BuiltInWorldPackIds.DungeonShadowCrag;
        public static readonly ContentKey ShadowCragEntranceKey = BuiltInWorldPackIds.LandmarkShadowCragEntrance;
        public static readonly ContentKey BossShadowChimeraKey = BuiltInWorldPackIds.BossShadowChimera;
        public static readonly ContentKey ShadowChimeraCreatureKey = BuiltInWorldPackIds.ShadowChimeraCreature;

        public static DungeonDefinition CreateWhisperingRuinsDungeon()
        {
            return IsekaiGameplayDataTables.CreateDungeon(DungeonKey);
        }

        public static DungeonDefinition CreateShadowCragDungeon()
        {
            return IsekaiGameplayDataTables.CreateDungeon(ShadowCragDungeonKey);
        }

        /// <summary>
        /// Takes no dungeon key, so the list is whatever the data tables return, with no filtering
        /// here.
        /// </summary>
        public static IReadOnlyList<DungeonModuleDefinition> CreateModules()
        {
            return IsekaiGameplayDataTables.CreateDungeonModules();
        }

        /// <summary>
        /// The two collapse-profile factories differ only in the key they pass to the same table
        /// lookup.
        /// </summary>
        public static CollapseProfileDefinition CreateStandardCollapseProfile()
        {
            return IsekaiGameplayDataTables.CreateCollapseProfile(StandardCollapseProfileKey);
        }

        public static CollapseProfileDefinition CreateAcceleratedCollapseProfile()
        {
            return IsekaiGameplayDataTables.CreateCollapseProfile(AcceleratedCollapseProfileKey);
        }

        public static CommissionDefinition CreateExpeditionCommission()
        {
            return IsekaiGameplayDataTables.CreateCommission(ExpeditionCommissionKey);
        }
    }
}
