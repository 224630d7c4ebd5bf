/*
 * Turns the Isekai world pack into Voxel Play content: a table of voxel rows, biome loaders, one
 * contribution and a world generation preset built on demand. The static Entries table pairs each
 * voxel key with a Resources path under Worlds/Isekai/Voxels/ and, for placeable blocks, an item
 * key. Hand-written rows come first, and WithFurniture appends furniture, farm, flora, path and
 * rug rows when the type initializes. RegisterWorldContent registers only deferred loaders, so no
 * asset is read until the registry calls them; its preset loader assembles two biome orders, the
 * generator, the strata profile, authored designs and tree inputs on every call.
 * AppendVoxelBindings walks the same table eagerly and stops at the first missing VoxelDefinition,
 * and both methods visit Entries in one fixed order.
 */
using System;
using System.Collections.Generic;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Holds no mutable state: Entries and SeaAndCaveBiomes are built once when the type
    /// initializes and are only read afterward, so every method sees the same tables however often
    /// it is called. If any call inside those initializers throws, such as a ContentKey.Parse or a
    /// content catalog lookup, the runtime raises a TypeInitializationException and every later use
    /// of this class fails the same way.
    /// </summary>
    internal static class IxdeZaIsekaiPalette
    {
        /// <summary>
        /// Lower end of the spirit ore depth range. It feeds both the ore band added in
        /// CreateStrataProfile and the two biome ore overrides in RegisterWorldContent, so changing
        /// it moves all three together.
        /// </summary>
        private const int SpiritOreMinDepth = 8;

        /// <summary>
        /// Upper end of the same range, paired with SpiritOreMinDepth as the second value of the
        /// strata band tuple and as the matching argument of both ore overrides.
        /// </summary>
        private const int SpiritOreMaxDepth = 96;

        /// <summary>
        /// One palette row: the voxel key to register, the full Resources path of its
        /// VoxelDefinition and, optionally, the item key that stands for it. Rows are made only
        /// through EntryFor and NaturalEntryFor, which add the path prefix. Because this is a
        /// readonly struct, a copy taken out of Entries cannot change the table.
        /// </summary>
        private readonly struct Entry
        {
            /// <summary>
            /// Row for a voxel that has its own item, such as MossyEarthVoxel paired with
            /// MossyEarthItem, or the one variant of a directional piece that carries the item.
            /// </summary>
            public Entry(IxdeZa.Core.Content.ContentKey voxelKey, IxdeZa.Core.Content.ContentKey itemKey,
                    string resourcePath)
            {
                VoxelKey = voxelKey;
                ItemKey = itemKey;
                ResourcePath = resourcePath;
                // HasItem is what separates the two kinds of row, and it is fixed by which
                // constructor ran, not by looking at ItemKey.
                HasItem = true;
            }

            /// <summary>
            /// Row for a voxel with no item of its own. NaturalEntryFor uses it for open states,
            /// extra rotations, farm voxels and other blocks that exist only in the world.
            /// </summary>
            public Entry(IxdeZa.Core.Content.ContentKey voxelKey, string resourcePath)
            {
                VoxelKey = voxelKey;
                // Left at its default value, so readers should test HasItem rather than compare
                // this key with default.
                ItemKey = default;
                ResourcePath = resourcePath;
                HasItem = false;
            }

            /// <summary>
            /// The key passed to RegisterVoxelLoader, stored in the contributed array and resolved
            /// against the frozen content registry in AppendVoxelBindings.
            /// </summary>
            public IxdeZa.Core.Content.ContentKey VoxelKey { get; }

            /// <summary>
            /// Meaningful only when HasItem is true. Several directional variants share one item:
            /// the north awning window voxel carries AwningWindowForestItem, while its east, south
            /// and west forms carry none.
            /// </summary>
            public IxdeZa.Core.Content.ContentKey ItemKey { get; }

            /// <summary>
            /// Path relative to a Resources folder and without a file extension, as Resources.Load
            /// expects, for example "Worlds/Isekai/Voxels/MossyEarth".
            /// </summary>
            public string ResourcePath { get; }

            /// <summary>
            /// True only for rows built with the three-argument constructor, which means rows made
            /// through EntryFor.
            /// </summary>
            public bool HasItem { get; }
        }

        /// <summary>
        /// The full voxel table, in the order it is registered and bound; the rows listed here come
        /// first and WithFurniture appends generated rows after them. Directional or two-state
        /// blocks follow one pattern: only one variant gets an item, usually the north or closed
        /// form, and the other rotations and open forms are natural rows. For example,
        /// roof_slope_tile_north maps to the item roof_slope_tile, while its east, south and west
        /// forms have none. The roof slope keys are parsed from strings here instead of being taken
        /// from BuiltInWorldPackIds.
        /// </summary>
        private static readonly Entry[] Entries = WithFurniture(new[]
        {
            EntryFor(BuiltInWorldPackIds.MossyEarthVoxel, BuiltInWorldPackIds.MossyEarthItem,
                "MossyEarth"),
            EntryFor(BuiltInWorldPackIds.BambooCulmVoxel, BuiltInWorldPackIds.BambooCulmItem,
                "BambooCulm"),
            EntryFor(BuiltInWorldPackIds.BambooPlankVoxel, BuiltInWorldPackIds.BambooPlankItem,
                "BambooPlank"),
            EntryFor(BuiltInWorldPackIds.ShrineStoneVoxel, BuiltInWorldPackIds.ShrineStoneItem,
                "ShrineStone"),
            EntryFor(BuiltInWorldPackIds.ShrineTimberVoxel, BuiltInWorldPackIds.ShrineTimberItem,
                "ShrineTimber"),
            EntryFor(BuiltInWorldPackIds.MapleLogVoxel, BuiltInWorldPackIds.MapleLogItem,
                "MapleLog"),
            EntryFor(BuiltInWorldPackIds.MaplePlankVoxel, BuiltInWorldPackIds.MaplePlankItem,
                "MaplePlank"),
            EntryFor(BuiltInWorldPackIds.VermilionLacquerVoxel, BuiltInWorldPackIds.VermilionLacquerItem,
                "VermilionLacquer"),
            EntryFor(BuiltInWorldPackIds.RoofTileVoxel, BuiltInWorldPackIds.RoofTileItem,
                "RoofTile"),
            EntryFor(ContentKey.Parse("isekai:voxel/roof_slope_tile_north"),
                    ContentKey.Parse("isekai:item/roof_slope_tile"),
                    "RoofSlopeTileNorth"),
            NaturalEntryFor(ContentKey.Parse("isekai:voxel/roof_slope_tile_east"),
                    "RoofSlopeTileEast"),
            NaturalEntryFor(ContentKey.Parse("isekai:voxel/roof_slope_tile_south"),
                    "RoofSlopeTileSouth"),
            NaturalEntryFor(ContentKey.Parse("isekai:voxel/roof_slope_tile_west"),
                    "RoofSlopeTileWest"),
            EntryFor(ContentKey.Parse("isekai:voxel/roof_slope_timber_north"),
                    ContentKey.Parse("isekai:item/roof_slope_timber"),
                    "RoofSlopeTimberNorth"),
            NaturalEntryFor(ContentKey.Parse("isekai:voxel/roof_slope_timber_east"),
                    "RoofSlopeTimberEast"),
            NaturalEntryFor(ContentKey.Parse("isekai:voxel/roof_slope_timber_south"),
                    "RoofSlopeTimberSouth"),
            NaturalEntryFor(ContentKey.Parse("isekai:voxel/roof_slope_timber_west"),
                    "RoofSlopeTimberWest"),
            EntryFor(BuiltInWorldPackIds.PaperWallVoxel, BuiltInWorldPackIds.PaperWallItem,
                "PaperWall"),
            EntryFor(BuiltInWorldPackIds.SpiritStoneVoxel, BuiltInWorldPackIds.SpiritStoneItem,
                "SpiritStone"),
            EntryFor(BuiltInWorldPackIds.BambooLeafVoxel,
                    BuiltInWorldPackIds.BambooLeafItem, "BambooLeaf"),
            EntryFor(BuiltInWorldPackIds.MapleLeafVoxel,
                    BuiltInWorldPackIds.MapleLeafItem, "MapleLeaf"),
            NaturalEntryFor(BuiltInWorldPackIds.SpiritHerbVoxel, "SpiritHerb"),
            NaturalEntryFor(BuiltInWorldPackIds.SpiritOreVoxel, "SpiritOre"),
            EntryFor(BuiltInWorldPackIds.IronOreVoxel, BuiltInWorldPackIds.IronOreItem, "IronOre"),
            EntryFor(BuiltInWorldPackIds.SulfurOreVoxel, BuiltInWorldPackIds.SulfurOreItem, "SulfurOre"),
            NaturalEntryFor(BuiltInWorldPackIds.BambooCulmTipVoxel,
                    "BambooCulmTip"),
            NaturalEntryFor(BuiltInWorldPackIds.BambooShootVoxel,
                    "BambooShoot"),
            NaturalEntryFor(BuiltInWorldPackIds.BambooRootTurfVoxel,
                    "BambooRootTurf"),
            NaturalEntryFor(BuiltInWorldPackIds.PaperLanternVoxel,
                    "PaperLantern"),
            NaturalEntryFor(BuiltInWorldPackIds.RoyalBannerVoxel,
                    "RoyalBanner"),
            NaturalEntryFor(BuiltInWorldPackIds.BrazierVoxel, "Brazier"),
            EntryFor(BuiltInWorldPackIds.CarpenterBenchVoxel, BuiltInWorldPackIds.CarpenterBenchItem,
                    "CarpenterBench"),
            EntryFor(BuiltInWorldPackIds.ForgeVoxel, BuiltInWorldPackIds.ForgeItem,
                    "Forge"),
            EntryFor(BuiltInWorldPackIds.ApothecaryTableVoxel,
                    BuiltInWorldPackIds.ApothecaryTableItem,
                    "ApothecaryTable"),
            EntryFor(BuiltInWorldPackIds.SpiritRefineryVoxel,
                    BuiltInWorldPackIds.SpiritRefineryItem,
                    "SpiritRefinery"),
            EntryFor(BuiltInWorldPackIds.FenceGateForestVoxel,
                    BuiltInWorldPackIds.FenceGateForestItem,
                    "FenceGateForest"),
            EntryFor(BuiltInWorldPackIds.FenceGateGrassforestVoxel,
                    BuiltInWorldPackIds.FenceGateGrassforestItem,
                    "FenceGateGrassforest"),
            EntryFor(BuiltInWorldPackIds.FenceGateSavannahVoxel,
                    BuiltInWorldPackIds.FenceGateSavannahItem,
                    "FenceGateSavannah"),
            EntryFor(BuiltInWorldPackIds.FenceGateSnowVoxel,
                    BuiltInWorldPackIds.FenceGateSnowItem,
                    "FenceGateSnow"),
            EntryFor(BuiltInWorldPackIds.FenceGateMossVoxel,
                    BuiltInWorldPackIds.FenceGateMossItem,
                    "FenceGateMoss"),
            EntryFor(BuiltInWorldPackIds.FenceGateAncientVoxel,
                    BuiltInWorldPackIds.FenceGateAncientItem,
                    "FenceGateAncient"),
            EntryFor(BuiltInWorldPackIds.FenceGateHqforestVoxel,
                    BuiltInWorldPackIds.FenceGateHqforestItem,
                    "FenceGateHqforest"),
            NaturalEntryFor(BuiltInWorldPackIds.FenceGateForestOpenVoxel,
                    "FenceGateForestOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.FenceGateGrassforestOpenVoxel,
                    "FenceGateGrassforestOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.FenceGateSavannahOpenVoxel,
                    "FenceGateSavannahOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.FenceGateSnowOpenVoxel,
                    "FenceGateSnowOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.FenceGateMossOpenVoxel,
                    "FenceGateMossOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.FenceGateAncientOpenVoxel,
                    "FenceGateAncientOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.FenceGateHqforestOpenVoxel,
                    "FenceGateHqforestOpen"),
            EntryFor(BuiltInWorldPackIds.LatticeWindowForestVoxel,
                    BuiltInWorldPackIds.LatticeWindowForestItem,
                    "LatticeWindowForest"),
            EntryFor(BuiltInWorldPackIds.LatticeWindowGrassforestVoxel,
                    BuiltInWorldPackIds.LatticeWindowGrassforestItem,
                    "LatticeWindowGrassforest"),
            EntryFor(BuiltInWorldPackIds.LatticeWindowSavannahVoxel,
                    BuiltInWorldPackIds.LatticeWindowSavannahItem,
                    "LatticeWindowSavannah"),
            EntryFor(BuiltInWorldPackIds.LatticeWindowSnowVoxel,
                    BuiltInWorldPackIds.LatticeWindowSnowItem,
                    "LatticeWindowSnow"),
            EntryFor(BuiltInWorldPackIds.LatticeWindowMossVoxel,
                    BuiltInWorldPackIds.LatticeWindowMossItem,
                    "LatticeWindowMoss"),
            EntryFor(BuiltInWorldPackIds.LatticeWindowAncientVoxel,
                    BuiltInWorldPackIds.LatticeWindowAncientItem,
                    "LatticeWindowAncient"),
            EntryFor(BuiltInWorldPackIds.LatticeWindowHqforestVoxel,
                    BuiltInWorldPackIds.LatticeWindowHqforestItem,
                    "LatticeWindowHqforest"),
            NaturalEntryFor(BuiltInWorldPackIds.LatticeWindowForestOpenVoxel,
                    "LatticeWindowForestOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.LatticeWindowGrassforestOpenVoxel,
                    "LatticeWindowGrassforestOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.LatticeWindowSavannahOpenVoxel,
                    "LatticeWindowSavannahOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.LatticeWindowSnowOpenVoxel,
                    "LatticeWindowSnowOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.LatticeWindowMossOpenVoxel,
                    "LatticeWindowMossOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.LatticeWindowAncientOpenVoxel,
                    "LatticeWindowAncientOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.LatticeWindowHqforestOpenVoxel,
                    "LatticeWindowHqforestOpen"),
            EntryFor(BuiltInWorldPackIds.LatticeWindowSideForestVoxel,
                    BuiltInWorldPackIds.LatticeWindowSideForestItem,
                    "LatticeWindowSideForest"),
            EntryFor(BuiltInWorldPackIds.LatticeWindowSideGrassforestVoxel,
                    BuiltInWorldPackIds.LatticeWindowSideGrassforestItem,
                    "LatticeWindowSideGrassforest"),
            EntryFor(BuiltInWorldPackIds.LatticeWindowSideSavannahVoxel,
                    BuiltInWorldPackIds.LatticeWindowSideSavannahItem,
                    "LatticeWindowSideSavannah"),
            EntryFor(BuiltInWorldPackIds.LatticeWindowSideSnowVoxel,
                    BuiltInWorldPackIds.LatticeWindowSideSnowItem,
                    "LatticeWindowSideSnow"),
            EntryFor(BuiltInWorldPackIds.LatticeWindowSideMossVoxel,
                    BuiltInWorldPackIds.LatticeWindowSideMossItem,
                    "LatticeWindowSideMoss"),
            EntryFor(BuiltInWorldPackIds.LatticeWindowSideAncientVoxel,
                    BuiltInWorldPackIds.LatticeWindowSideAncientItem,
                    "LatticeWindowSideAncient"),
            EntryFor(BuiltInWorldPackIds.LatticeWindowSideHqforestVoxel,
                    BuiltInWorldPackIds.LatticeWindowSideHqforestItem,
                    "LatticeWindowSideHqforest"),
            NaturalEntryFor(BuiltInWorldPackIds.LatticeWindowSideForestOpenVoxel,
                    "LatticeWindowSideForestOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.LatticeWindowSideGrassforestOpenVoxel,
                    "LatticeWindowSideGrassforestOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.LatticeWindowSideSavannahOpenVoxel,
                    "LatticeWindowSideSavannahOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.LatticeWindowSideSnowOpenVoxel,
                    "LatticeWindowSideSnowOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.LatticeWindowSideMossOpenVoxel,
                    "LatticeWindowSideMossOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.LatticeWindowSideAncientOpenVoxel,
                    "LatticeWindowSideAncientOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.LatticeWindowSideHqforestOpenVoxel,
                    "LatticeWindowSideHqforestOpen"),
            EntryFor(BuiltInWorldPackIds.GlassWindowForestVoxel,
                    BuiltInWorldPackIds.GlassWindowForestItem,
                    "GlassWindowForest"),
            NaturalEntryFor(BuiltInWorldPackIds.GlassWindowForestOpenVoxel,
                    "GlassWindowForestOpen"),
            EntryFor(BuiltInWorldPackIds.GlassWindowSideForestVoxel,
                    BuiltInWorldPackIds.GlassWindowSideForestItem,
                    "GlassWindowSideForest"),
            NaturalEntryFor(BuiltInWorldPackIds.GlassWindowSideForestOpenVoxel,
                    "GlassWindowSideForestOpen"),
            EntryFor(BuiltInWorldPackIds.GlassDoorForestVoxel,
                    BuiltInWorldPackIds.GlassDoorForestItem,
                    "GlassDoorForest"),
            NaturalEntryFor(BuiltInWorldPackIds.GlassDoorForestOpenVoxel,
                    "GlassDoorForestOpen"),
            EntryFor(BuiltInWorldPackIds.GlassWindowGrassforestVoxel,
                    BuiltInWorldPackIds.GlassWindowGrassforestItem,
                    "GlassWindowGrassforest"),
            NaturalEntryFor(BuiltInWorldPackIds.GlassWindowGrassforestOpenVoxel,
                    "GlassWindowGrassforestOpen"),
            EntryFor(BuiltInWorldPackIds.GlassWindowSideGrassforestVoxel,
                    BuiltInWorldPackIds.GlassWindowSideGrassforestItem,
                    "GlassWindowSideGrassforest"),
            NaturalEntryFor(BuiltInWorldPackIds.GlassWindowSideGrassforestOpenVoxel,
                    "GlassWindowSideGrassforestOpen"),
            EntryFor(BuiltInWorldPackIds.GlassDoorGrassforestVoxel,
                    BuiltInWorldPackIds.GlassDoorGrassforestItem,
                    "GlassDoorGrassforest"),
            NaturalEntryFor(BuiltInWorldPackIds.GlassDoorGrassforestOpenVoxel,
                    "GlassDoorGrassforestOpen"),
            EntryFor(BuiltInWorldPackIds.GlassWindowSavannahVoxel,
                    BuiltInWorldPackIds.GlassWindowSavannahItem,
                    "GlassWindowSavannah"),
            NaturalEntryFor(BuiltInWorldPackIds.GlassWindowSavannahOpenVoxel,
                    "GlassWindowSavannahOpen"),
            EntryFor(BuiltInWorldPackIds.GlassWindowSideSavannahVoxel,
                    BuiltInWorldPackIds.GlassWindowSideSavannahItem,
                    "GlassWindowSideSavannah"),
            NaturalEntryFor(BuiltInWorldPackIds.GlassWindowSideSavannahOpenVoxel,
                    "GlassWindowSideSavannahOpen"),
            EntryFor(BuiltInWorldPackIds.GlassDoorSavannahVoxel,
                    BuiltInWorldPackIds.GlassDoorSavannahItem,
                    "GlassDoorSavannah"),
            NaturalEntryFor(BuiltInWorldPackIds.GlassDoorSavannahOpenVoxel,
                    "GlassDoorSavannahOpen"),
            EntryFor(BuiltInWorldPackIds.GlassWindowSnowVoxel,
                    BuiltInWorldPackIds.GlassWindowSnowItem,
                    "GlassWindowSnow"),
            NaturalEntryFor(BuiltInWorldPackIds.GlassWindowSnowOpenVoxel,
                    "GlassWindowSnowOpen"),
            EntryFor(BuiltInWorldPackIds.GlassWindowSideSnowVoxel,
                    BuiltInWorldPackIds.GlassWindowSideSnowItem,
                    "GlassWindowSideSnow"),
            NaturalEntryFor(BuiltInWorldPackIds.GlassWindowSideSnowOpenVoxel,
                    "GlassWindowSideSnowOpen"),
            EntryFor(BuiltInWorldPackIds.GlassDoorSnowVoxel,
                    BuiltInWorldPackIds.GlassDoorSnowItem,
                    "GlassDoorSnow"),
            NaturalEntryFor(BuiltInWorldPackIds.GlassDoorSnowOpenVoxel,
                    "GlassDoorSnowOpen"),
            EntryFor(BuiltInWorldPackIds.GlassWindowMossVoxel,
                    BuiltInWorldPackIds.GlassWindowMossItem,
                    "GlassWindowMoss"),
            NaturalEntryFor(BuiltInWorldPackIds.GlassWindowMossOpenVoxel,
                    "GlassWindowMossOpen"),
            EntryFor(BuiltInWorldPackIds.GlassWindowSideMossVoxel,
                    BuiltInWorldPackIds.GlassWindowSideMossItem,
                    "GlassWindowSideMoss"),
            NaturalEntryFor(BuiltInWorldPackIds.GlassWindowSideMossOpenVoxel,
                    "GlassWindowSideMossOpen"),
            EntryFor(BuiltInWorldPackIds.GlassDoorMossVoxel,
                    BuiltInWorldPackIds.GlassDoorMossItem,
                    "GlassDoorMoss"),
            NaturalEntryFor(BuiltInWorldPackIds.GlassDoorMossOpenVoxel,
                    "GlassDoorMossOpen"),
            EntryFor(BuiltInWorldPackIds.GlassWindowAncientVoxel,
                    BuiltInWorldPackIds.GlassWindowAncientItem,
                    "GlassWindowAncient"),
            NaturalEntryFor(BuiltInWorldPackIds.GlassWindowAncientOpenVoxel,
                    "GlassWindowAncientOpen"),
            EntryFor(BuiltInWorldPackIds.GlassWindowSideAncientVoxel,
                    BuiltInWorldPackIds.GlassWindowSideAncientItem,
                    "GlassWindowSideAncient"),
            NaturalEntryFor(BuiltInWorldPackIds.GlassWindowSideAncientOpenVoxel,
                    "GlassWindowSideAncientOpen"),
            EntryFor(BuiltInWorldPackIds.GlassDoorAncientVoxel,
                    BuiltInWorldPackIds.GlassDoorAncientItem,
                    "GlassDoorAncient"),
            NaturalEntryFor(BuiltInWorldPackIds.GlassDoorAncientOpenVoxel,
                    "GlassDoorAncientOpen"),
            EntryFor(BuiltInWorldPackIds.GlassWindowHqforestVoxel,
                    BuiltInWorldPackIds.GlassWindowHqforestItem,
                    "GlassWindowHqforest"),
            NaturalEntryFor(BuiltInWorldPackIds.GlassWindowHqforestOpenVoxel,
                    "GlassWindowHqforestOpen"),
            EntryFor(BuiltInWorldPackIds.GlassWindowSideHqforestVoxel,
                    BuiltInWorldPackIds.GlassWindowSideHqforestItem,
                    "GlassWindowSideHqforest"),
            NaturalEntryFor(BuiltInWorldPackIds.GlassWindowSideHqforestOpenVoxel,
                    "GlassWindowSideHqforestOpen"),
            EntryFor(BuiltInWorldPackIds.GlassDoorHqforestVoxel,
                    BuiltInWorldPackIds.GlassDoorHqforestItem,
                    "GlassDoorHqforest"),
            NaturalEntryFor(BuiltInWorldPackIds.GlassDoorHqforestOpenVoxel,
                    "GlassDoorHqforestOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.GlassDoorSideForestVoxel,
                    "GlassDoorSideForest"),
            NaturalEntryFor(BuiltInWorldPackIds.GlassDoorSideForestOpenVoxel,
                    "GlassDoorSideForestOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.FenceGateSideForestVoxel,
                    "FenceGateSideForest"),
            NaturalEntryFor(BuiltInWorldPackIds.FenceGateSideForestOpenVoxel,
                    "FenceGateSideForestOpen"),
            EntryFor(BuiltInWorldPackIds.SlidingWindowForestVoxel,
                    BuiltInWorldPackIds.SlidingWindowForestItem,
                    "SlidingWindowForest"),
            NaturalEntryFor(BuiltInWorldPackIds.SlidingWindowForestOpenVoxel,
                    "SlidingWindowForestOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.SlidingWindowSideForestVoxel,
                    "SlidingWindowSideForest"),
            NaturalEntryFor(BuiltInWorldPackIds.SlidingWindowSideForestOpenVoxel,
                    "SlidingWindowSideForestOpen"),
            EntryFor(BuiltInWorldPackIds.AwningWindowNorthForestVoxel,
                    BuiltInWorldPackIds.AwningWindowForestItem,
                    "AwningWindowNorthForest"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowNorthForestOpenVoxel,
                    "AwningWindowNorthForestOpen"),
            EntryFor(BuiltInWorldPackIds.DropWindowNorthForestVoxel,
                    BuiltInWorldPackIds.DropWindowForestItem,
                    "DropWindowNorthForest"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowNorthForestOpenVoxel,
                    "DropWindowNorthForestOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowEastForestVoxel,
                    "AwningWindowEastForest"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowEastForestOpenVoxel,
                    "AwningWindowEastForestOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowEastForestVoxel,
                    "DropWindowEastForest"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowEastForestOpenVoxel,
                    "DropWindowEastForestOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowSouthForestVoxel,
                    "AwningWindowSouthForest"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowSouthForestOpenVoxel,
                    "AwningWindowSouthForestOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowSouthForestVoxel,
                    "DropWindowSouthForest"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowSouthForestOpenVoxel,
                    "DropWindowSouthForestOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowWestForestVoxel,
                    "AwningWindowWestForest"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowWestForestOpenVoxel,
                    "AwningWindowWestForestOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowWestForestVoxel,
                    "DropWindowWestForest"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowWestForestOpenVoxel,
                    "DropWindowWestForestOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.GlassDoorSideGrassforestVoxel,
                    "GlassDoorSideGrassforest"),
            NaturalEntryFor(BuiltInWorldPackIds.GlassDoorSideGrassforestOpenVoxel,
                    "GlassDoorSideGrassforestOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.FenceGateSideGrassforestVoxel,
                    "FenceGateSideGrassforest"),
            NaturalEntryFor(BuiltInWorldPackIds.FenceGateSideGrassforestOpenVoxel,
                    "FenceGateSideGrassforestOpen"),
            EntryFor(BuiltInWorldPackIds.SlidingWindowGrassforestVoxel,
                    BuiltInWorldPackIds.SlidingWindowGrassforestItem,
                    "SlidingWindowGrassforest"),
            NaturalEntryFor(BuiltInWorldPackIds.SlidingWindowGrassforestOpenVoxel,
                    "SlidingWindowGrassforestOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.SlidingWindowSideGrassforestVoxel,
                    "SlidingWindowSideGrassforest"),
            NaturalEntryFor(BuiltInWorldPackIds.SlidingWindowSideGrassforestOpenVoxel,
                    "SlidingWindowSideGrassforestOpen"),
            EntryFor(BuiltInWorldPackIds.AwningWindowNorthGrassforestVoxel,
                    BuiltInWorldPackIds.AwningWindowGrassforestItem,
                    "AwningWindowNorthGrassforest"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowNorthGrassforestOpenVoxel,
                    "AwningWindowNorthGrassforestOpen"),
            EntryFor(BuiltInWorldPackIds.DropWindowNorthGrassforestVoxel,
                    BuiltInWorldPackIds.DropWindowGrassforestItem,
                    "DropWindowNorthGrassforest"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowNorthGrassforestOpenVoxel,
                    "DropWindowNorthGrassforestOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowEastGrassforestVoxel,
                    "AwningWindowEastGrassforest"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowEastGrassforestOpenVoxel,
                    "AwningWindowEastGrassforestOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowEastGrassforestVoxel,
                    "DropWindowEastGrassforest"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowEastGrassforestOpenVoxel,
                    "DropWindowEastGrassforestOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowSouthGrassforestVoxel,
                    "AwningWindowSouthGrassforest"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowSouthGrassforestOpenVoxel,
                    "AwningWindowSouthGrassforestOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowSouthGrassforestVoxel,
                    "DropWindowSouthGrassforest"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowSouthGrassforestOpenVoxel,
                    "DropWindowSouthGrassforestOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowWestGrassforestVoxel,
                    "AwningWindowWestGrassforest"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowWestGrassforestOpenVoxel,
                    "AwningWindowWestGrassforestOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowWestGrassforestVoxel,
                    "DropWindowWestGrassforest"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowWestGrassforestOpenVoxel,
                    "DropWindowWestGrassforestOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.GlassDoorSideSavannahVoxel,
                    "GlassDoorSideSavannah"),
            NaturalEntryFor(BuiltInWorldPackIds.GlassDoorSideSavannahOpenVoxel,
                    "GlassDoorSideSavannahOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.FenceGateSideSavannahVoxel,
                    "FenceGateSideSavannah"),
            NaturalEntryFor(BuiltInWorldPackIds.FenceGateSideSavannahOpenVoxel,
                    "FenceGateSideSavannahOpen"),
            EntryFor(BuiltInWorldPackIds.SlidingWindowSavannahVoxel,
                    BuiltInWorldPackIds.SlidingWindowSavannahItem,
                    "SlidingWindowSavannah"),
            NaturalEntryFor(BuiltInWorldPackIds.SlidingWindowSavannahOpenVoxel,
                    "SlidingWindowSavannahOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.SlidingWindowSideSavannahVoxel,
                    "SlidingWindowSideSavannah"),
            NaturalEntryFor(BuiltInWorldPackIds.SlidingWindowSideSavannahOpenVoxel,
                    "SlidingWindowSideSavannahOpen"),
            EntryFor(BuiltInWorldPackIds.AwningWindowNorthSavannahVoxel,
                    BuiltInWorldPackIds.AwningWindowSavannahItem,
                    "AwningWindowNorthSavannah"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowNorthSavannahOpenVoxel,
                    "AwningWindowNorthSavannahOpen"),
            EntryFor(BuiltInWorldPackIds.DropWindowNorthSavannahVoxel,
                    BuiltInWorldPackIds.DropWindowSavannahItem,
                    "DropWindowNorthSavannah"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowNorthSavannahOpenVoxel,
                    "DropWindowNorthSavannahOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowEastSavannahVoxel,
                    "AwningWindowEastSavannah"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowEastSavannahOpenVoxel,
                    "AwningWindowEastSavannahOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowEastSavannahVoxel,
                    "DropWindowEastSavannah"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowEastSavannahOpenVoxel,
                    "DropWindowEastSavannahOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowSouthSavannahVoxel,
                    "AwningWindowSouthSavannah"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowSouthSavannahOpenVoxel,
                    "AwningWindowSouthSavannahOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowSouthSavannahVoxel,
                    "DropWindowSouthSavannah"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowSouthSavannahOpenVoxel,
                    "DropWindowSouthSavannahOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowWestSavannahVoxel,
                    "AwningWindowWestSavannah"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowWestSavannahOpenVoxel,
                    "AwningWindowWestSavannahOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowWestSavannahVoxel,
                    "DropWindowWestSavannah"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowWestSavannahOpenVoxel,
                    "DropWindowWestSavannahOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.GlassDoorSideSnowVoxel,
                    "GlassDoorSideSnow"),
            NaturalEntryFor(BuiltInWorldPackIds.GlassDoorSideSnowOpenVoxel,
                    "GlassDoorSideSnowOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.FenceGateSideSnowVoxel,
                    "FenceGateSideSnow"),
            NaturalEntryFor(BuiltInWorldPackIds.FenceGateSideSnowOpenVoxel,
                    "FenceGateSideSnowOpen"),
            EntryFor(BuiltInWorldPackIds.SlidingWindowSnowVoxel,
                    BuiltInWorldPackIds.SlidingWindowSnowItem,
                    "SlidingWindowSnow"),
            NaturalEntryFor(BuiltInWorldPackIds.SlidingWindowSnowOpenVoxel,
                    "SlidingWindowSnowOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.SlidingWindowSideSnowVoxel,
                    "SlidingWindowSideSnow"),
            NaturalEntryFor(BuiltInWorldPackIds.SlidingWindowSideSnowOpenVoxel,
                    "SlidingWindowSideSnowOpen"),
            EntryFor(BuiltInWorldPackIds.AwningWindowNorthSnowVoxel,
                    BuiltInWorldPackIds.AwningWindowSnowItem,
                    "AwningWindowNorthSnow"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowNorthSnowOpenVoxel,
                    "AwningWindowNorthSnowOpen"),
            EntryFor(BuiltInWorldPackIds.DropWindowNorthSnowVoxel,
                    BuiltInWorldPackIds.DropWindowSnowItem,
                    "DropWindowNorthSnow"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowNorthSnowOpenVoxel,
                    "DropWindowNorthSnowOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowEastSnowVoxel,
                    "AwningWindowEastSnow"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowEastSnowOpenVoxel,
                    "AwningWindowEastSnowOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowEastSnowVoxel,
                    "DropWindowEastSnow"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowEastSnowOpenVoxel,
                    "DropWindowEastSnowOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowSouthSnowVoxel,
                    "AwningWindowSouthSnow"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowSouthSnowOpenVoxel,
                    "AwningWindowSouthSnowOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowSouthSnowVoxel,
                    "DropWindowSouthSnow"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowSouthSnowOpenVoxel,
                    "DropWindowSouthSnowOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowWestSnowVoxel,
                    "AwningWindowWestSnow"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowWestSnowOpenVoxel,
                    "AwningWindowWestSnowOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowWestSnowVoxel,
                    "DropWindowWestSnow"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowWestSnowOpenVoxel,
                    "DropWindowWestSnowOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.GlassDoorSideMossVoxel,
                    "GlassDoorSideMoss"),
            NaturalEntryFor(BuiltInWorldPackIds.GlassDoorSideMossOpenVoxel,
                    "GlassDoorSideMossOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.FenceGateSideMossVoxel,
                    "FenceGateSideMoss"),
            NaturalEntryFor(BuiltInWorldPackIds.FenceGateSideMossOpenVoxel,
                    "FenceGateSideMossOpen"),
            EntryFor(BuiltInWorldPackIds.SlidingWindowMossVoxel,
                    BuiltInWorldPackIds.SlidingWindowMossItem,
                    "SlidingWindowMoss"),
            NaturalEntryFor(BuiltInWorldPackIds.SlidingWindowMossOpenVoxel,
                    "SlidingWindowMossOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.SlidingWindowSideMossVoxel,
                    "SlidingWindowSideMoss"),
            NaturalEntryFor(BuiltInWorldPackIds.SlidingWindowSideMossOpenVoxel,
                    "SlidingWindowSideMossOpen"),
            EntryFor(BuiltInWorldPackIds.AwningWindowNorthMossVoxel,
                    BuiltInWorldPackIds.AwningWindowMossItem,
                    "AwningWindowNorthMoss"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowNorthMossOpenVoxel,
                    "AwningWindowNorthMossOpen"),
            EntryFor(BuiltInWorldPackIds.DropWindowNorthMossVoxel,
                    BuiltInWorldPackIds.DropWindowMossItem,
                    "DropWindowNorthMoss"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowNorthMossOpenVoxel,
                    "DropWindowNorthMossOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowEastMossVoxel,
                    "AwningWindowEastMoss"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowEastMossOpenVoxel,
                    "AwningWindowEastMossOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowEastMossVoxel,
                    "DropWindowEastMoss"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowEastMossOpenVoxel,
                    "DropWindowEastMossOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowSouthMossVoxel,
                    "AwningWindowSouthMoss"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowSouthMossOpenVoxel,
                    "AwningWindowSouthMossOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowSouthMossVoxel,
                    "DropWindowSouthMoss"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowSouthMossOpenVoxel,
                    "DropWindowSouthMossOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowWestMossVoxel,
                    "AwningWindowWestMoss"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowWestMossOpenVoxel,
                    "AwningWindowWestMossOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowWestMossVoxel,
                    "DropWindowWestMoss"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowWestMossOpenVoxel,
                    "DropWindowWestMossOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.GlassDoorSideAncientVoxel,
                    "GlassDoorSideAncient"),
            NaturalEntryFor(BuiltInWorldPackIds.GlassDoorSideAncientOpenVoxel,
                    "GlassDoorSideAncientOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.FenceGateSideAncientVoxel,
                    "FenceGateSideAncient"),
            NaturalEntryFor(BuiltInWorldPackIds.FenceGateSideAncientOpenVoxel,
                    "FenceGateSideAncientOpen"),
            EntryFor(BuiltInWorldPackIds.SlidingWindowAncientVoxel,
                    BuiltInWorldPackIds.SlidingWindowAncientItem,
                    "SlidingWindowAncient"),
            NaturalEntryFor(BuiltInWorldPackIds.SlidingWindowAncientOpenVoxel,
                    "SlidingWindowAncientOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.SlidingWindowSideAncientVoxel,
                    "SlidingWindowSideAncient"),
            NaturalEntryFor(BuiltInWorldPackIds.SlidingWindowSideAncientOpenVoxel,
                    "SlidingWindowSideAncientOpen"),
            EntryFor(BuiltInWorldPackIds.AwningWindowNorthAncientVoxel,
                    BuiltInWorldPackIds.AwningWindowAncientItem,
                    "AwningWindowNorthAncient"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowNorthAncientOpenVoxel,
                    "AwningWindowNorthAncientOpen"),
            EntryFor(BuiltInWorldPackIds.DropWindowNorthAncientVoxel,
                    BuiltInWorldPackIds.DropWindowAncientItem,
                    "DropWindowNorthAncient"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowNorthAncientOpenVoxel,
                    "DropWindowNorthAncientOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowEastAncientVoxel,
                    "AwningWindowEastAncient"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowEastAncientOpenVoxel,
                    "AwningWindowEastAncientOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowEastAncientVoxel,
                    "DropWindowEastAncient"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowEastAncientOpenVoxel,
                    "DropWindowEastAncientOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowSouthAncientVoxel,
                    "AwningWindowSouthAncient"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowSouthAncientOpenVoxel,
                    "AwningWindowSouthAncientOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowSouthAncientVoxel,
                    "DropWindowSouthAncient"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowSouthAncientOpenVoxel,
                    "DropWindowSouthAncientOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowWestAncientVoxel,
                    "AwningWindowWestAncient"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowWestAncientOpenVoxel,
                    "AwningWindowWestAncientOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowWestAncientVoxel,
                    "DropWindowWestAncient"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowWestAncientOpenVoxel,
                    "DropWindowWestAncientOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.GlassDoorSideHqforestVoxel,
                    "GlassDoorSideHqforest"),
            NaturalEntryFor(BuiltInWorldPackIds.GlassDoorSideHqforestOpenVoxel,
                    "GlassDoorSideHqforestOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.FenceGateSideHqforestVoxel,
                    "FenceGateSideHqforest"),
            NaturalEntryFor(BuiltInWorldPackIds.FenceGateSideHqforestOpenVoxel,
                    "FenceGateSideHqforestOpen"),
            EntryFor(BuiltInWorldPackIds.SlidingWindowHqforestVoxel,
                    BuiltInWorldPackIds.SlidingWindowHqforestItem,
                    "SlidingWindowHqforest"),
            NaturalEntryFor(BuiltInWorldPackIds.SlidingWindowHqforestOpenVoxel,
                    "SlidingWindowHqforestOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.SlidingWindowSideHqforestVoxel,
                    "SlidingWindowSideHqforest"),
            NaturalEntryFor(BuiltInWorldPackIds.SlidingWindowSideHqforestOpenVoxel,
                    "SlidingWindowSideHqforestOpen"),
            EntryFor(BuiltInWorldPackIds.AwningWindowNorthHqforestVoxel,
                    BuiltInWorldPackIds.AwningWindowHqforestItem,
                    "AwningWindowNorthHqforest"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowNorthHqforestOpenVoxel,
                    "AwningWindowNorthHqforestOpen"),
            EntryFor(BuiltInWorldPackIds.DropWindowNorthHqforestVoxel,
                    BuiltInWorldPackIds.DropWindowHqforestItem,
                    "DropWindowNorthHqforest"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowNorthHqforestOpenVoxel,
                    "DropWindowNorthHqforestOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowEastHqforestVoxel,
                    "AwningWindowEastHqforest"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowEastHqforestOpenVoxel,
                    "AwningWindowEastHqforestOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowEastHqforestVoxel,
                    "DropWindowEastHqforest"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowEastHqforestOpenVoxel,
                    "DropWindowEastHqforestOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowSouthHqforestVoxel,
                    "AwningWindowSouthHqforest"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowSouthHqforestOpenVoxel,
                    "AwningWindowSouthHqforestOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowSouthHqforestVoxel,
                    "DropWindowSouthHqforest"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowSouthHqforestOpenVoxel,
                    "DropWindowSouthHqforestOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowWestHqforestVoxel,
                    "AwningWindowWestHqforest"),
            NaturalEntryFor(BuiltInWorldPackIds.AwningWindowWestHqforestOpenVoxel,
                    "AwningWindowWestHqforestOpen"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowWestHqforestVoxel,
                    "DropWindowWestHqforest"),
            NaturalEntryFor(BuiltInWorldPackIds.DropWindowWestHqforestOpenVoxel,
                    "DropWindowWestHqforestOpen"),
        });

        /// <summary>
        /// Sea and cave biomes, each paired with the asset name that completes its Resources path
        /// under Worlds/Isekai/Biomes/. The keys also form the tail of surfaceBiomes in this
        /// array's order, and the array's length sizes that tail. Adding a row here therefore grows
        /// surfaceBiomes but not the ordered biomes list, and the preset loader would then throw
        /// its incomplete-order exception.
        /// </summary>
        private static readonly (ContentKey Key, string Name)[] SeaAndCaveBiomes =
        {
            (BuiltInWorldPackIds.IsekaiOceanBiome, "Ocean"),
            (BuiltInWorldPackIds.IsekaiDeepOceanBiome, "DeepOcean"),
            (BuiltInWorldPackIds.IsekaiMossCavesBiome, "MossCaves"),
            (BuiltInWorldPackIds.IsekaiCrystalCavesBiome, "CrystalCaves")
        };

        /// <summary>
        /// Builds the Isekai strata profile by taking the built-in profile and adding a spirit ore
        /// band. The preset loader calls this on every invocation, so each preset gets a fresh
        /// profile.
        /// </summary>
        private static VoxelPlay4StrataProfile CreateStrataProfile()
        {
            // The stone key and soil depth of this profile are reused unchanged; only the set of
            // ore bands differs.
            var builtIn=IxdeZaBuiltInPalette.CreateStrataProfile();
            // A new dictionary, so adding the spirit ore band below leaves the built-in profile's
            // own bands as they were.
            var bands=new Dictionary<ContentKey,(int,int)>();
            // Each built-in band is copied across under its own key with its depth tuple.
            foreach(var band in builtIn.OreBands)
                bands.Add(band.Key,band.Value);
            // Dictionary.Add throws ArgumentException if the built-in profile already has a band
            // for SpiritOreVoxel, so that key must stay absent there. The tuple reads (min, max),
            // here (8, 96).
            bands.Add(BuiltInWorldPackIds.SpiritOreVoxel,(SpiritOreMinDepth,SpiritOreMaxDepth));
            return new VoxelPlay4StrataProfile(builtIn.StoneKey,builtIn.SoilDepth,bands);
        }

        /// <summary>
        /// Maps each flora biome plant to a vegetation override that carries its biome, voxel,
        /// share and minimum density. As an iterator, it reads IsekaiFloraContent.BiomePlants only
        /// when the result is enumerated, not when this method is called, and each enumeration
        /// walks the list again.
        /// </summary>
        private static IEnumerable<VoxelPlay4BiomeVegetationOverride> IsekaiFloraVegetation()
        {
            foreach(var plant in IsekaiFloraContent.BiomePlants)
                yield return new VoxelPlay4BiomeVegetationOverride(plant.Biome,plant.Voxel,plant.Share,plant.MinimumDensity);
        }

        /// <summary>
        /// Appends the generated rows after the hand-written table, in this order: furniture, farm
        /// voxels, flora, the dirt path, then rugs. It runs once, inside the Entries initializer,
        /// and returns a new array.
        /// </summary>
        private static Entry[] WithFurniture(Entry[] entries)
        {
            // The list starts as a copy of the hand-written rows, so those keep their positions at
            // the front.
            var appended=new List<Entry>(entries);
            // All four rotations of a piece are added together, so a piece's rows sit next to each
            // other in the table.
            foreach(IsekaiFurnitureContent.Piece piece in IsekaiFurnitureContent.Pieces)
            {
                // Rotation 0 carries the piece's item, so each piece yields one item row plus
                // three natural rows; three pieces would add twelve rows, three of them with
                // items.
                appended.Add(EntryFor(piece.Voxel(0),piece.Item,piece.VoxelAssetName(0)));
                // Rotations 1 to 3 get no item of their own; their keys and asset names come from
                // Voxel and VoxelAssetName with the same rotation index.
                for(int rotation=1;rotation<4;rotation++)
                    appended.Add(NaturalEntryFor(piece.Voxel(rotation),piece.VoxelAssetName(rotation)));
            }
            // Farm voxels never get an item here.
            foreach(IsekaiFarmContent.Voxel voxel in IsekaiFarmContent.Voxels)
                appended.Add(NaturalEntryFor(voxel.Key,voxel.AssetName));
            // A plant that keeps itself gets its Drop as the item key; any other plant becomes a
            // natural row.
            foreach(IsekaiFloraContent.Plant plant in IsekaiFloraContent.Plants)
                appended.Add(plant.KeepsItself
                        ? EntryFor(plant.Key,plant.Drop,plant.AssetName)
                        : NaturalEntryFor(plant.Key,plant.AssetName));
            // A single fixed row whose asset name is written out as "DirtPath" rather than coming
            // from the path content.
            appended.Add(NaturalEntryFor(IsekaiPathContent.DirtPathVoxel,"DirtPath"));
            // A laid rug carries its item; every other rug piece becomes a natural row.
            foreach(IsekaiRugContent.Piece rug in IsekaiRugContent.Pieces)
                appended.Add(rug.IsLaid
                        ? EntryFor(rug.Voxel,rug.Item,rug.AssetName)
                        : NaturalEntryFor(rug.Voxel,rug.AssetName));
            // A fixed snapshot: entries added to the content catalogs after the type has
            // initialized do not reach Entries.
            return appended.ToArray();
        }

        /// <summary>
        /// The default entry point: authored designs come from IxdeZaAuthoredDesignProfiles, with
        /// null as the third argument. The lambda is static and captures nothing.
        /// </summary>
        public static void RegisterWorldContent(
            IxdeZa.Integrations.VoxelPlay4.VoxelPlay4WorldContentRegistry registry)
        {
            // The loader passed here runs only when the preset loader is invoked, not during
            // registration.
            RegisterWorldContent(registry, static (owner, generation) =>
                IxdeZaAuthoredDesignProfiles.Load(owner, generation, null));
        }

        /// <summary>
        /// Does all the registration. The authored design loader comes in as a parameter, and the
        /// preset loader calls it with the Isekai pack key and the Isekai generation key each time
        /// it builds a preset.
        /// </summary>
        internal static void RegisterWorldContent(
            IxdeZa.Integrations.VoxelPlay4.VoxelPlay4WorldContentRegistry registry,
            Func<IxdeZa.Core.Content.ContentKey, IxdeZa.Core.Content.ContentKey,
                VoxelAuthoredDesignProfile> loadAuthoredDesigns)
        {
            // Both checks run before anything is registered, so a null argument leaves the
            // registry unchanged.
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            if (loadAuthoredDesigns == null) throw new ArgumentNullException(nameof(loadAuthoredDesigns));

            // Sized to Entries and filled index by index, so contributed[i] is the voxel key of
            // Entries[i] and the array keeps the table's order.
            var contributed = new IxdeZa.Core.Content.ContentKey[Entries.Length];
            for (int i = 0; i < Entries.Length; i++)
            {
                // A fresh local on each iteration, so each loader lambda captures its own row;
                // capturing i instead would make every loader read the index value left after the
                // loop.
                Entry entry = Entries[i];
                // The loader is deferred: Resources.Load runs each time the registry calls it.
                // When no asset is at the path it returns null, and this lambda passes that on
                // without the check AppendVoxelBindings makes.
                registry.RegisterVoxelLoader(entry.VoxelKey, () =>
                        Resources.Load<VoxelDefinition>(entry.ResourcePath));
                // Recorded at the same index as the row, so the contribution lists voxels in table
                // order.
                contributed[i] = entry.VoxelKey;
            }

            // The three Isekai-only biomes have their asset paths written out here, while the sea
            // and cave biomes below build theirs from SeaAndCaveBiomes.
            registry.RegisterBiomeLoader(BuiltInWorldPackIds.IsekaiBambooGroveBiome, () =>
                    Resources.Load<BiomeDefinition>("Worlds/Isekai/Biomes/BambooGrove"));
            registry.RegisterBiomeLoader(BuiltInWorldPackIds.IsekaiSwampBiome, () =>
                    Resources.Load<BiomeDefinition>("Worlds/Isekai/Biomes/Swamp"));
            registry.RegisterBiomeLoader(BuiltInWorldPackIds.IsekaiSpiritOreCavesBiome, () =>
                    Resources.Load<BiomeDefinition>("Worlds/Isekai/Biomes/SpiritOreCaves"));
            // Deconstructs each (Key, Name) tuple; this loop registers one loader per row, four in
            // all.
            foreach ((IxdeZa.Core.Content.ContentKey key, var name) in SeaAndCaveBiomes)
            {
                // The lambda captures biomeName, so each loader builds its own path when it runs,
                // for example "Worlds/Isekai/Biomes/DeepOcean" for the second row.
                string biomeName = name;
                registry.RegisterBiomeLoader(key, () =>
                        Resources.Load<BiomeDefinition>("Worlds/Isekai/Biomes/" + biomeName));
            }

            // Declares what the Isekai generation adds: every voxel key from Entries, seven biome
            // keys, default for the key argument, no terrain generator, no detail generators, two
            // spirit ore overrides and the flora vegetation. The biome list repeats the three
            // fixed biomes and the four from SeaAndCaveBiomes by hand, so a new biome must be
            // added here, among the loaders above and in both arrays of the preset loader. Both
            // overrides use the SpiritOreMinDepth to SpiritOreMaxDepth range, one for spirit ore
            // caves and one for crystal caves, each with its own remaining arguments.
            registry.RegisterContribution(new IxdeZa.Integrations.VoxelPlay4.VoxelPlay4WorldContentContribution(
                    BuiltInWorldPackIds.IsekaiWorldGeneration,
                    contributed,
                    new[] {
                        BuiltInWorldPackIds.IsekaiBambooGroveBiome,
                        BuiltInWorldPackIds.IsekaiSwampBiome,
                        BuiltInWorldPackIds.IsekaiSpiritOreCavesBiome,
                        BuiltInWorldPackIds.IsekaiOceanBiome,
                        BuiltInWorldPackIds.IsekaiDeepOceanBiome,
                        BuiltInWorldPackIds.IsekaiMossCavesBiome,
                        BuiltInWorldPackIds.IsekaiCrystalCavesBiome
                    },
                    default(IxdeZa.Core.Content.ContentKey),
                    (VoxelPlayTerrainGenerator)null,
                    (IEnumerable<VoxelPlayDetailGenerator>)null,
                    new[] {
                        new IxdeZa.Integrations.VoxelPlay4.VoxelPlay4BiomeOreOverride(
                                BuiltInWorldPackIds.IsekaiSpiritOreCavesBiome,
                                BuiltInWorldPackIds.SpiritOreVoxel,
                                0f, 0.35f, SpiritOreMinDepth, SpiritOreMaxDepth, 2, 5, 1, 3),
                        new IxdeZa.Integrations.VoxelPlay4.VoxelPlay4BiomeOreOverride(
                                BuiltInWorldPackIds.IsekaiCrystalCavesBiome,
                                BuiltInWorldPackIds.SpiritOreVoxel,
                                0f, 0.65f, SpiritOreMinDepth, SpiritOreMaxDepth, 2, 6, 2, 4)
                    },
                    IsekaiFloraVegetation()));

            // This lambda keeps nothing between calls, so the generator, the catalog biomes, the
            // authored designs, the tree inputs and the strata profile are all fetched or built
            // again on every invocation.
            registry.RegisterPresetLoader(BuiltInWorldPackIds.IsekaiWorldGeneration, () =>
                {
                    // The generator is required. Loading it first means a missing asset stops the
                    // build before any biome work is done.
                    Terrain3DGenerator generator = Resources.Load<Terrain3DGenerator>(
                        "Worlds/Isekai/Generators/IsekaiTerrain");
                    // Resources.Load returns null for a missing asset, and that null becomes an
                    // InvalidOperationException naming the expected path.
                    if (generator == null)
                        throw new InvalidOperationException(
                            "Isekai terrain generator is missing at Resources/Worlds/Isekai/Generators/IsekaiTerrain.");
                    // Basic biomes from the shared catalog. Only their Count and Key are used
                    // here, and their order is kept in both arrays below.
                    var earthBiomes = BuiltInContentCatalog.BasicEarthBiomes();
                    // The length is the catalog count plus the three Isekai-only biomes plus the
                    // sea and cave rows; with five basic biomes it is 5 + 3 + 4 = 12.
                    var surfaceBiomes = new IxdeZa.Core.Content.ContentKey[earthBiomes.Count+3+SeaAndCaveBiomes.Length];
                    // The basic biomes fill the front of the surface list in catalog order.
                    for (int i = 0; i < earthBiomes.Count; i++)
                        surfaceBiomes[i] = earthBiomes[i].Key;
                    // Next come bamboo grove, swamp and spirit ore caves at offsets Count, Count+1
                    // and Count+2, which are indices 5, 6 and 7 when there are five basic biomes.
                    surfaceBiomes[earthBiomes.Count]=BuiltInWorldPackIds.IsekaiBambooGroveBiome;
                    surfaceBiomes[earthBiomes.Count+1]=BuiltInWorldPackIds.IsekaiSwampBiome;
                    surfaceBiomes[earthBiomes.Count+2]=BuiltInWorldPackIds.IsekaiSpiritOreCavesBiome;
                    // The sea and cave keys fill the tail in SeaAndCaveBiomes order: Ocean,
                    // DeepOcean, MossCaves, CrystalCaves, at indices 8 to 11 when there are five
                    // basic biomes.
                    for(int i=0;i<SeaAndCaveBiomes.Length;i++)
                        surfaceBiomes[earthBiomes.Count+3+i]=SeaAndCaveBiomes[i].Key;

                    // Swamp and bamboo grove come first, then the catalog's basic
                    // biomes in their own order, then the sea and cave biomes.
                    var biomes = new IxdeZa.Core.Content.ContentKey[surfaceBiomes.Length];
                    // Write cursor; after the last assignment it must equal the array length.
                    int v=0;
                    // Swamp comes before bamboo grove here, the reverse of their order in
                    // surfaceBiomes.
                    biomes[v++]=BuiltInWorldPackIds.IsekaiSwampBiome;
                    biomes[v++]=BuiltInWorldPackIds.IsekaiBambooGroveBiome;
                    for(int i=0;i<earthBiomes.Count;i++)
                        biomes[v++]=earthBiomes[i].Key;
                    // The sea and cave tail is written out by hand rather than taken from
                    // SeaAndCaveBiomes.
                    biomes[v++]=BuiltInWorldPackIds.IsekaiOceanBiome;
                    biomes[v++]=BuiltInWorldPackIds.IsekaiDeepOceanBiome;
                    biomes[v++]=BuiltInWorldPackIds.IsekaiMossCavesBiome;
                    // Spirit ore caves sits between moss caves and crystal caves, not beside the
                    // other Isekai-only biomes as in surfaceBiomes. With five basic biomes the
                    // full order is swamp, bamboo grove, the five basic biomes, ocean, deep ocean,
                    // moss caves, spirit ore caves and crystal caves, twelve entries in all.
                    biomes[v++]=BuiltInWorldPackIds.IsekaiSpiritOreCavesBiome;
                    biomes[v++]=BuiltInWorldPackIds.IsekaiCrystalCavesBiome;
                    // Seven fixed writes plus the basic biomes match the seven extra slots sized
                    // above, so this holds only while both arrays list the same biomes. A biome
                    // written here but missing from surfaceBiomes overruns the array with an
                    // IndexOutOfRangeException before this check is reached; a biome missing here
                    // leaves v short and raises this exception.
                    if(v!=biomes.Length)
                        throw new InvalidOperationException("Isekai surface biome order is incomplete.");
                    // The returned profile goes both to tree capture below and into the preset, so
                    // the two see the same authored designs.
                    VoxelAuthoredDesignProfile authored = loadAuthoredDesigns(
                        BuiltInWorldPackIds.Isekai,
                        BuiltInWorldPackIds.IsekaiWorldGeneration);
                    // The world definition is passed as a lambda, so Worlds/Isekai/Isekai is
                    // loaded only if CaptureIfRequired calls it. The surface biomes, grassland
                    // key, ordered biomes, generator and empty detail generator list are the same
                    // values handed to the preset, so the captured trees match the generation they
                    // feed.
                    VoxelAuthoredTreeInputs trees = IxdeZaAuthoredTreeInputs
                        .CaptureIfRequired(
                            authored,registry,
                            () => Resources.Load<WorldDefinition>("Worlds/Isekai/Isekai"),
                            surfaceBiomes,BuiltInWorldPackIds.BasicGrasslandBiome,biomes,
                            true,generator,
                            Array.Empty<VoxelPlayDetailGenerator>(),
                            null);

                    // The only variable part of the version string is the creature spawn
                    // SourceHash. With a hash of 42 it reads
                    // "ixdeza.bootstrap.vp4-isekai-preset.v23|home=ordinary|population=42". The
                    // generator path passed next repeats the one loaded above, so keep the two
                    // equal.
                    return new VoxelPlay4WorldGenerationPreset(
                        BuiltInWorldPackIds.IsekaiWorldGeneration,
                        surfaceBiomes,
                        BuiltInWorldPackIds.BasicGrasslandBiome,
                        1u,
                        "ixdeza.bootstrap.vp4-isekai-preset.v23|"+
                            "home=ordinary|population=" +
                            BuiltInCreatureSpawns.SourceHash(BuiltInWorldPackIds.Isekai,BuiltInWorldPackIds.IsekaiWorldGeneration)
                                .ToString(),
                        "Worlds/Isekai/Generators/IsekaiTerrain",
                        generator,
                        Array.Empty<VoxelPlayDetailGenerator>(),
                        Array.Empty<string>(),
                        biomes,
                        CreateStrataProfile(),
                        (VoxelPlay4CaveProfile)null,
                        4,
                        IxdeZaBuiltInPalette.CreateSkyIslandProfile(),
                        authored,
                        trees,
                        (NativeExecutionContractV1)null);
                });
        }

        /// <summary>
        /// Adds a VoxelDefinition binding for every Isekai voxel; throws when a
        /// definition asset is missing from Resources.
        /// </summary>
        public static void AppendVoxelBindings(
            FrozenContentRegistry content,
            ICollection<VoxelPlay4Binding> voxelBindings)
        {
            // Loads every definition now rather than deferring it, in Entries order, so the
            // bindings arrive in the same order as the contributed keys.
            for (int i = 0; i < Entries.Length; i++)
            {
                Entry entry = Entries[i];
                // Uses the same path each deferred voxel loader in RegisterWorldContent would use.
                VoxelDefinition definition = Resources.Load<VoxelDefinition>(entry.ResourcePath);
                // Missing assets are not skipped: the first one ends the loop, and any bindings
                // already added stay in voxelBindings, so the caller is left with a partial list
                // alongside the exception.
                if (definition == null)
                {
                    // The message carries the full path, for example "Isekai VoxelDefinition is
                    // missing at Resources/Worlds/Isekai/Voxels/MossyEarth."
                    throw new InvalidOperationException(
                        $"Isekai VoxelDefinition is missing at Resources/{entry.ResourcePath}.");
                }

                // Only the voxel key is resolved; the row's item key plays no part in the binding.
                ContentHandle voxelHandle = content.Resolve(entry.VoxelKey);
                // One binding per row, pairing the resolved handle with the loaded asset.
                voxelBindings.Add(new VoxelPlay4Binding(voxelHandle, definition));
            }
        }

        /// <summary>
        /// Builds a row with an item; asset names given here are relative to Worlds/Isekai/Voxels/.
        /// </summary>
        private static Entry EntryFor(IxdeZa.Core.Content.ContentKey voxelKey, IxdeZa.Core.Content.ContentKey itemKey, string assetName)
        {
            // For example "Forge" becomes "Worlds/Isekai/Voxels/Forge".
            return new Entry(voxelKey, itemKey, "Worlds/Isekai/Voxels/" + assetName);
        }

        /// <summary>
        /// Builds a row without an item, using the same path prefix as EntryFor.
        /// </summary>
        private static Entry NaturalEntryFor(IxdeZa.Core.Content.ContentKey voxelKey, string assetName)
        {
            // For example "RoofSlopeTileEast" becomes "Worlds/Isekai/Voxels/RoofSlopeTileEast",
            // with HasItem false.
            return new Entry(voxelKey, "Worlds/Isekai/Voxels/" + assetName);
        }
    }
}
