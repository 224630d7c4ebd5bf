/*
 * Maps Isekai voxel content keys to baked asset paths, and turns keys into voxel content
 * declarations. Sources is built once during static initialization. It holds a hand-written list
 * of key and path pairs, followed by pairs generated from the furniture, farm, rug and flora
 * content tables, and is then frozen into a read-only list. Declaration works from a second table,
 * IsekaiNativeVoxelAssets.Assets, which ByKey indexes by key when the class initializes;
 * Declaration never reads Sources. Callers need no particular call order. If building either table
 * throws, type initialization fails and every later use of the class fails with it.
 */
namespace IxdeZa.Packs.BuiltIn;

using System;
using System.Collections.Generic;
using System.Linq;
using IxdeZa.Core.Content;

/// <summary>
/// Static class: nothing is held per instance, and both tables are built once and then only read,
/// so all of its state is shared across the program. Static initializers run in textual order, so
/// Sources is built before ByKey, though neither initializer reads the other. The two tables take
/// their keys from different places. A key can therefore appear in Sources yet be unknown to
/// Declaration, or the reverse, and nothing in this class reconciles them. Editing the hand-written
/// list below does not change which keys Declaration accepts.
/// </summary>
public static class IsekaiNativeVoxelDefinitions
{
    /// <summary>
    /// Each tuple pairs a content key with the project-relative path of its .asset file, all under
    /// the same Voxels folder. The final order is the hand-written entries, then furniture, farm,
    /// rug and flora pairs, following the Concat chain rather than the order in which the helpers
    /// are declared. The last eight hand-written keys come from ContentKey.Parse on literal
    /// strings, so a parse failure surfaces as a type initialization failure. ToArray enumerates
    /// the lazy iterators exactly once, taking a snapshot. Array.AsReadOnly wraps the only
    /// reference to that array, so the list cannot be altered through this property.
    /// </summary>
    public static IReadOnlyList<Tuple<ContentKey, string>> Sources { get; } = Array.AsReadOnly(new[]
    {
        Tuple.Create(BuiltInWorldPackIds.MapleLogVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/MapleLog.asset"),
        Tuple.Create(BuiltInWorldPackIds.MaplePlankVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/MaplePlank.asset"),
        Tuple.Create(BuiltInWorldPackIds.BambooCulmTipVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/BambooCulmTip.asset"),
        Tuple.Create(BuiltInWorldPackIds.BambooShootVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/BambooShoot.asset"),
        Tuple.Create(BuiltInWorldPackIds.BambooRootTurfVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/BambooRootTurf.asset"),
        Tuple.Create(IsekaiPathContent.DirtPathVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DirtPath.asset"),
        Tuple.Create(BuiltInWorldPackIds.PaperLanternVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/PaperLantern.asset"),
        Tuple.Create(BuiltInWorldPackIds.RoyalBannerVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/RoyalBanner.asset"),
        Tuple.Create(BuiltInWorldPackIds.BrazierVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/Brazier.asset"),
        Tuple.Create(BuiltInWorldPackIds.CarpenterBenchVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/CarpenterBench.asset"),
        Tuple.Create(BuiltInWorldPackIds.ForgeVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/Forge.asset"),
        Tuple.Create(BuiltInWorldPackIds.ApothecaryTableVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/ApothecaryTable.asset"),
        Tuple.Create(BuiltInWorldPackIds.SpiritRefineryVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/SpiritRefinery.asset"),
        Tuple.Create(BuiltInWorldPackIds.FenceGateForestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/FenceGateForest.asset"),
        Tuple.Create(BuiltInWorldPackIds.FenceGateGrassforestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/FenceGateGrassforest.asset"),
        Tuple.Create(BuiltInWorldPackIds.FenceGateSavannahVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/FenceGateSavannah.asset"),
        Tuple.Create(BuiltInWorldPackIds.FenceGateSnowVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/FenceGateSnow.asset"),
        Tuple.Create(BuiltInWorldPackIds.FenceGateMossVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/FenceGateMoss.asset"),
        Tuple.Create(BuiltInWorldPackIds.FenceGateAncientVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/FenceGateAncient.asset"),
        Tuple.Create(BuiltInWorldPackIds.FenceGateHqforestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/FenceGateHqforest.asset"),
        Tuple.Create(BuiltInWorldPackIds.FenceGateForestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/FenceGateForestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.FenceGateGrassforestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/FenceGateGrassforestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.FenceGateSavannahOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/FenceGateSavannahOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.FenceGateSnowOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/FenceGateSnowOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.FenceGateMossOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/FenceGateMossOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.FenceGateAncientOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/FenceGateAncientOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.FenceGateHqforestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/FenceGateHqforestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.LatticeWindowForestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/LatticeWindowForest.asset"),
        Tuple.Create(BuiltInWorldPackIds.LatticeWindowGrassforestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/LatticeWindowGrassforest.asset"),
        Tuple.Create(BuiltInWorldPackIds.LatticeWindowSavannahVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/LatticeWindowSavannah.asset"),
        Tuple.Create(BuiltInWorldPackIds.LatticeWindowSnowVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/LatticeWindowSnow.asset"),
        Tuple.Create(BuiltInWorldPackIds.LatticeWindowMossVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/LatticeWindowMoss.asset"),
        Tuple.Create(BuiltInWorldPackIds.LatticeWindowAncientVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/LatticeWindowAncient.asset"),
        Tuple.Create(BuiltInWorldPackIds.LatticeWindowHqforestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/LatticeWindowHqforest.asset"),
        Tuple.Create(BuiltInWorldPackIds.LatticeWindowForestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/LatticeWindowForestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.LatticeWindowGrassforestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/LatticeWindowGrassforestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.LatticeWindowSavannahOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/LatticeWindowSavannahOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.LatticeWindowSnowOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/LatticeWindowSnowOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.LatticeWindowMossOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/LatticeWindowMossOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.LatticeWindowAncientOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/LatticeWindowAncientOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.LatticeWindowHqforestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/LatticeWindowHqforestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.LatticeWindowSideForestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/LatticeWindowSideForest.asset"),
        Tuple.Create(BuiltInWorldPackIds.LatticeWindowSideGrassforestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/LatticeWindowSideGrassforest.asset"),
        Tuple.Create(BuiltInWorldPackIds.LatticeWindowSideSavannahVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/LatticeWindowSideSavannah.asset"),
        Tuple.Create(BuiltInWorldPackIds.LatticeWindowSideSnowVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/LatticeWindowSideSnow.asset"),
        Tuple.Create(BuiltInWorldPackIds.LatticeWindowSideMossVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/LatticeWindowSideMoss.asset"),
        Tuple.Create(BuiltInWorldPackIds.LatticeWindowSideAncientVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/LatticeWindowSideAncient.asset"),
        Tuple.Create(BuiltInWorldPackIds.LatticeWindowSideHqforestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/LatticeWindowSideHqforest.asset"),
        Tuple.Create(BuiltInWorldPackIds.LatticeWindowSideForestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/LatticeWindowSideForestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.LatticeWindowSideGrassforestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/LatticeWindowSideGrassforestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.LatticeWindowSideSavannahOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/LatticeWindowSideSavannahOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.LatticeWindowSideSnowOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/LatticeWindowSideSnowOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.LatticeWindowSideMossOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/LatticeWindowSideMossOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.LatticeWindowSideAncientOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/LatticeWindowSideAncientOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.LatticeWindowSideHqforestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/LatticeWindowSideHqforestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassWindowForestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassWindowForest.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassWindowForestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassWindowForestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassWindowSideForestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassWindowSideForest.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassWindowSideForestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassWindowSideForestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassDoorForestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassDoorForest.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassDoorForestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassDoorForestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassWindowGrassforestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassWindowGrassforest.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassWindowGrassforestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassWindowGrassforestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassWindowSideGrassforestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassWindowSideGrassforest.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassWindowSideGrassforestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassWindowSideGrassforestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassDoorGrassforestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassDoorGrassforest.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassDoorGrassforestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassDoorGrassforestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassWindowSavannahVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassWindowSavannah.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassWindowSavannahOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassWindowSavannahOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassWindowSideSavannahVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassWindowSideSavannah.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassWindowSideSavannahOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassWindowSideSavannahOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassDoorSavannahVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassDoorSavannah.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassDoorSavannahOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassDoorSavannahOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassWindowSnowVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassWindowSnow.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassWindowSnowOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassWindowSnowOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassWindowSideSnowVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassWindowSideSnow.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassWindowSideSnowOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassWindowSideSnowOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassDoorSnowVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassDoorSnow.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassDoorSnowOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassDoorSnowOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassWindowMossVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassWindowMoss.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassWindowMossOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassWindowMossOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassWindowSideMossVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassWindowSideMoss.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassWindowSideMossOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassWindowSideMossOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassDoorMossVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassDoorMoss.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassDoorMossOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassDoorMossOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassWindowAncientVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassWindowAncient.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassWindowAncientOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassWindowAncientOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassWindowSideAncientVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassWindowSideAncient.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassWindowSideAncientOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassWindowSideAncientOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassDoorAncientVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassDoorAncient.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassDoorAncientOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassDoorAncientOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassWindowHqforestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassWindowHqforest.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassWindowHqforestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassWindowHqforestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassWindowSideHqforestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassWindowSideHqforest.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassWindowSideHqforestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassWindowSideHqforestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassDoorHqforestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassDoorHqforest.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassDoorHqforestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassDoorHqforestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassDoorSideForestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassDoorSideForest.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassDoorSideForestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassDoorSideForestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.FenceGateSideForestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/FenceGateSideForest.asset"),
        Tuple.Create(BuiltInWorldPackIds.FenceGateSideForestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/FenceGateSideForestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.SlidingWindowForestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/SlidingWindowForest.asset"),
        Tuple.Create(BuiltInWorldPackIds.SlidingWindowForestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/SlidingWindowForestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.SlidingWindowSideForestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/SlidingWindowSideForest.asset"),
        Tuple.Create(BuiltInWorldPackIds.SlidingWindowSideForestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/SlidingWindowSideForestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowNorthForestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowNorthForest.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowNorthForestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowNorthForestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowNorthForestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowNorthForest.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowNorthForestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowNorthForestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowEastForestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowEastForest.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowEastForestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowEastForestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowEastForestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowEastForest.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowEastForestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowEastForestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowSouthForestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowSouthForest.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowSouthForestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowSouthForestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowSouthForestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowSouthForest.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowSouthForestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowSouthForestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowWestForestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowWestForest.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowWestForestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowWestForestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowWestForestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowWestForest.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowWestForestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowWestForestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassDoorSideGrassforestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassDoorSideGrassforest.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassDoorSideGrassforestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassDoorSideGrassforestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.FenceGateSideGrassforestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/FenceGateSideGrassforest.asset"),
        Tuple.Create(BuiltInWorldPackIds.FenceGateSideGrassforestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/FenceGateSideGrassforestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.SlidingWindowGrassforestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/SlidingWindowGrassforest.asset"),
        Tuple.Create(BuiltInWorldPackIds.SlidingWindowGrassforestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/SlidingWindowGrassforestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.SlidingWindowSideGrassforestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/SlidingWindowSideGrassforest.asset"),
        Tuple.Create(BuiltInWorldPackIds.SlidingWindowSideGrassforestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/SlidingWindowSideGrassforestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowNorthGrassforestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowNorthGrassforest.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowNorthGrassforestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowNorthGrassforestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowNorthGrassforestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowNorthGrassforest.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowNorthGrassforestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowNorthGrassforestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowEastGrassforestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowEastGrassforest.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowEastGrassforestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowEastGrassforestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowEastGrassforestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowEastGrassforest.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowEastGrassforestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowEastGrassforestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowSouthGrassforestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowSouthGrassforest.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowSouthGrassforestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowSouthGrassforestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowSouthGrassforestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowSouthGrassforest.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowSouthGrassforestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowSouthGrassforestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowWestGrassforestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowWestGrassforest.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowWestGrassforestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowWestGrassforestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowWestGrassforestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowWestGrassforest.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowWestGrassforestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowWestGrassforestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassDoorSideSavannahVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassDoorSideSavannah.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassDoorSideSavannahOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassDoorSideSavannahOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.FenceGateSideSavannahVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/FenceGateSideSavannah.asset"),
        Tuple.Create(BuiltInWorldPackIds.FenceGateSideSavannahOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/FenceGateSideSavannahOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.SlidingWindowSavannahVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/SlidingWindowSavannah.asset"),
        Tuple.Create(BuiltInWorldPackIds.SlidingWindowSavannahOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/SlidingWindowSavannahOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.SlidingWindowSideSavannahVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/SlidingWindowSideSavannah.asset"),
        Tuple.Create(BuiltInWorldPackIds.SlidingWindowSideSavannahOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/SlidingWindowSideSavannahOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowNorthSavannahVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowNorthSavannah.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowNorthSavannahOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowNorthSavannahOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowNorthSavannahVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowNorthSavannah.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowNorthSavannahOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowNorthSavannahOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowEastSavannahVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowEastSavannah.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowEastSavannahOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowEastSavannahOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowEastSavannahVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowEastSavannah.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowEastSavannahOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowEastSavannahOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowSouthSavannahVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowSouthSavannah.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowSouthSavannahOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowSouthSavannahOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowSouthSavannahVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowSouthSavannah.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowSouthSavannahOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowSouthSavannahOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowWestSavannahVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowWestSavannah.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowWestSavannahOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowWestSavannahOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowWestSavannahVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowWestSavannah.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowWestSavannahOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowWestSavannahOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassDoorSideSnowVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassDoorSideSnow.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassDoorSideSnowOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassDoorSideSnowOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.FenceGateSideSnowVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/FenceGateSideSnow.asset"),
        Tuple.Create(BuiltInWorldPackIds.FenceGateSideSnowOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/FenceGateSideSnowOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.SlidingWindowSnowVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/SlidingWindowSnow.asset"),
        Tuple.Create(BuiltInWorldPackIds.SlidingWindowSnowOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/SlidingWindowSnowOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.SlidingWindowSideSnowVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/SlidingWindowSideSnow.asset"),
        Tuple.Create(BuiltInWorldPackIds.SlidingWindowSideSnowOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/SlidingWindowSideSnowOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowNorthSnowVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowNorthSnow.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowNorthSnowOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowNorthSnowOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowNorthSnowVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowNorthSnow.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowNorthSnowOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowNorthSnowOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowEastSnowVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowEastSnow.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowEastSnowOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowEastSnowOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowEastSnowVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowEastSnow.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowEastSnowOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowEastSnowOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowSouthSnowVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowSouthSnow.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowSouthSnowOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowSouthSnowOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowSouthSnowVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowSouthSnow.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowSouthSnowOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowSouthSnowOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowWestSnowVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowWestSnow.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowWestSnowOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowWestSnowOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowWestSnowVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowWestSnow.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowWestSnowOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowWestSnowOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassDoorSideMossVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassDoorSideMoss.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassDoorSideMossOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassDoorSideMossOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.FenceGateSideMossVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/FenceGateSideMoss.asset"),
        Tuple.Create(BuiltInWorldPackIds.FenceGateSideMossOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/FenceGateSideMossOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.SlidingWindowMossVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/SlidingWindowMoss.asset"),
        Tuple.Create(BuiltInWorldPackIds.SlidingWindowMossOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/SlidingWindowMossOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.SlidingWindowSideMossVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/SlidingWindowSideMoss.asset"),
        Tuple.Create(BuiltInWorldPackIds.SlidingWindowSideMossOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/SlidingWindowSideMossOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowNorthMossVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowNorthMoss.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowNorthMossOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowNorthMossOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowNorthMossVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowNorthMoss.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowNorthMossOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowNorthMossOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowEastMossVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowEastMoss.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowEastMossOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowEastMossOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowEastMossVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowEastMoss.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowEastMossOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowEastMossOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowSouthMossVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowSouthMoss.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowSouthMossOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowSouthMossOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowSouthMossVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowSouthMoss.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowSouthMossOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowSouthMossOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowWestMossVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowWestMoss.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowWestMossOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowWestMossOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowWestMossVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowWestMoss.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowWestMossOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowWestMossOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassDoorSideAncientVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassDoorSideAncient.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassDoorSideAncientOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassDoorSideAncientOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.FenceGateSideAncientVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/FenceGateSideAncient.asset"),
        Tuple.Create(BuiltInWorldPackIds.FenceGateSideAncientOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/FenceGateSideAncientOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.SlidingWindowAncientVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/SlidingWindowAncient.asset"),
        Tuple.Create(BuiltInWorldPackIds.SlidingWindowAncientOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/SlidingWindowAncientOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.SlidingWindowSideAncientVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/SlidingWindowSideAncient.asset"),
        Tuple.Create(BuiltInWorldPackIds.SlidingWindowSideAncientOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/SlidingWindowSideAncientOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowNorthAncientVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowNorthAncient.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowNorthAncientOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowNorthAncientOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowNorthAncientVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowNorthAncient.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowNorthAncientOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowNorthAncientOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowEastAncientVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowEastAncient.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowEastAncientOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowEastAncientOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowEastAncientVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowEastAncient.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowEastAncientOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowEastAncientOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowSouthAncientVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowSouthAncient.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowSouthAncientOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowSouthAncientOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowSouthAncientVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowSouthAncient.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowSouthAncientOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowSouthAncientOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowWestAncientVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowWestAncient.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowWestAncientOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowWestAncientOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowWestAncientVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowWestAncient.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowWestAncientOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowWestAncientOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassDoorSideHqforestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassDoorSideHqforest.asset"),
        Tuple.Create(BuiltInWorldPackIds.GlassDoorSideHqforestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/GlassDoorSideHqforestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.FenceGateSideHqforestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/FenceGateSideHqforest.asset"),
        Tuple.Create(BuiltInWorldPackIds.FenceGateSideHqforestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/FenceGateSideHqforestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.SlidingWindowHqforestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/SlidingWindowHqforest.asset"),
        Tuple.Create(BuiltInWorldPackIds.SlidingWindowHqforestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/SlidingWindowHqforestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.SlidingWindowSideHqforestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/SlidingWindowSideHqforest.asset"),
        Tuple.Create(BuiltInWorldPackIds.SlidingWindowSideHqforestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/SlidingWindowSideHqforestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowNorthHqforestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowNorthHqforest.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowNorthHqforestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowNorthHqforestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowNorthHqforestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowNorthHqforest.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowNorthHqforestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowNorthHqforestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowEastHqforestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowEastHqforest.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowEastHqforestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowEastHqforestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowEastHqforestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowEastHqforest.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowEastHqforestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowEastHqforestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowSouthHqforestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowSouthHqforest.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowSouthHqforestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowSouthHqforestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowSouthHqforestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowSouthHqforest.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowSouthHqforestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowSouthHqforestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowWestHqforestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowWestHqforest.asset"),
        Tuple.Create(BuiltInWorldPackIds.AwningWindowWestHqforestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/AwningWindowWestHqforestOpen.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowWestHqforestVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowWestHqforest.asset"),
        Tuple.Create(BuiltInWorldPackIds.DropWindowWestHqforestOpenVoxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/DropWindowWestHqforestOpen.asset"),
        Tuple.Create(ContentKey.Parse("isekai:voxel/roof_slope_tile_north"), "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/RoofSlopeTileNorth.asset"),
        Tuple.Create(ContentKey.Parse("isekai:voxel/roof_slope_tile_east"), "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/RoofSlopeTileEast.asset"),
        Tuple.Create(ContentKey.Parse("isekai:voxel/roof_slope_tile_south"), "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/RoofSlopeTileSouth.asset"),
        Tuple.Create(ContentKey.Parse("isekai:voxel/roof_slope_tile_west"), "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/RoofSlopeTileWest.asset"),
        Tuple.Create(ContentKey.Parse("isekai:voxel/roof_slope_timber_north"), "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/RoofSlopeTimberNorth.asset"),
        Tuple.Create(ContentKey.Parse("isekai:voxel/roof_slope_timber_east"), "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/RoofSlopeTimberEast.asset"),
        Tuple.Create(ContentKey.Parse("isekai:voxel/roof_slope_timber_south"), "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/RoofSlopeTimberSouth.asset"),
        Tuple.Create(ContentKey.Parse("isekai:voxel/roof_slope_timber_west"), "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/RoofSlopeTimberWest.asset")
    }.Concat(FurnitureSources()).Concat(FarmSources()).Concat(RugSources()).Concat(FloraSources()).ToArray());

    /// <summary>
    /// Yields one pair per entry of IsekaiRugContent.Pieces, in that table's order, keyed by each
    /// piece's Voxel key. As an iterator it does nothing until enumerated. The only enumeration in
    /// this class is the ToArray call that builds Sources, where rug pairs follow the farm pairs
    /// and come before the flora pairs. An empty Pieces table adds no pairs and raises no error. No
    /// filtering or deduplication happens, so a rug key that repeats one listed by hand would
    /// appear twice in Sources.
    /// </summary>
    private static IEnumerable<Tuple<ContentKey, string>> RugSources()
    {
        // The path is plain concatenation of the Voxels folder, the piece's AssetName and the
        // .asset extension. For example, a piece whose AssetName is Example becomes
        // Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/Example.asset. AssetName is used
        // exactly as given, so it must already be the bare file name of the baked asset, without a
        // folder or extension.
        foreach (var p in IsekaiRugContent.Pieces) yield return Tuple.Create(p.Voxel, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/" + p.AssetName + ".asset");
    }
    /// <summary>
    /// Same shape as RugSources, but walks IsekaiFloraContent.Plants and takes each plant's Key
    /// member instead of a Voxel member. Its pairs come last in Sources because FloraSources is the
    /// final call in the Concat chain. Declaring it above FarmSources has no effect on that order.
    /// </summary>
    private static IEnumerable<Tuple<ContentKey, string>> FloraSources()
    {
        // Each plant produces exactly one pair, so a Plants table of five entries adds five pairs
        // to Sources. Each path is the folder prefix, then the plant's AssetName, then .asset.
        foreach (var p in IsekaiFloraContent.Plants) yield return Tuple.Create(p.Key, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/" + p.AssetName + ".asset");
    }

    /// <summary>
    /// Walks IsekaiFarmContent.Voxels in order and yields one pair per entry, using its Key and
    /// AssetName. These pairs sit directly after the furniture pairs in Sources. Like the other
    /// helpers it passes entries through unchanged, with no filtering. Whatever the farm table
    /// holds, including a key also listed by hand above, ends up in Sources.
    /// </summary>
    private static IEnumerable<Tuple<ContentKey, string>> FarmSources()
    {
        // Only the path is derived here; the entry's Key is passed through as it is. The Voxels
        // member is walked as a sequence of entries that each carry Key and AssetName.
        foreach (var p in IsekaiFarmContent.Voxels) yield return Tuple.Create(p.Key, "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/" + p.AssetName + ".asset");
    }
    /// <summary>
    /// Unlike the other helpers, this yields four pairs per furniture piece, one for each turn
    /// value 0, 1, 2 and 3. Sources therefore gains four times as many furniture entries as
    /// IsekaiFurnitureContent.Pieces has pieces. Both the key and the asset name come from methods
    /// on the piece that take the turn, so each turn can map to its own key and file. These pairs
    /// follow immediately after the hand-written list.
    /// </summary>
    private static IEnumerable<Tuple<ContentKey, string>> FurnitureSources()
    {
        // The turn loop is nested inside each piece, so all four turns of one piece are emitted
        // before the next piece starts. Trace for two pieces A and B: A turn 0, A turn 1, A turn
        // 2, A turn 3, then B turn 0 through B turn 3, eight pairs in all. The count of four is
        // fixed here. If Voxel or VoxelAssetName throws for any of these turn values, the
        // exception escapes during initialization of this class.
        foreach (var piece in IsekaiFurnitureContent.Pieces)
            for (int turn = 0; turn < 4; turn++) yield return Tuple.Create(piece.Voxel(turn), "Assets/WorldPacks/Isekai/Resources/Worlds/Isekai/Voxels/" + piece.VoxelAssetName(turn) + ".asset");
    }

    /// <summary>
    /// Index from key to baked entry, read only by Declaration. CreateByKey fills it once while the
    /// class initializes, and nothing in this class changes it afterwards. Its declared type
    /// exposes only read operations. Lookups depend on ContentKey's own equality and hash code,
    /// because the dictionary is created with the default comparer.
    /// </summary>
    private static readonly IReadOnlyDictionary<ContentKey, IsekaiNativeVoxelEntry> ByKey = CreateByKey();
    /// <summary>
    /// Copies IsekaiNativeVoxelAssets.Assets into a Dictionary keyed by each entry's Key. Because
    /// it runs inside the static initializer, an exception here, such as from a repeated key, does
    /// not reach any call site directly. Instead it makes the class unusable, and every later
    /// access throws TypeInitializationException. An empty Assets table yields an empty dictionary,
    /// after which Declaration throws for every key.
    /// </summary>
    private static IReadOnlyDictionary<ContentKey, IsekaiNativeVoxelEntry> CreateByKey()
    {
        // The table is read once into a local, so Count and the indexer in the loop below both use
        // the same list reference.
        IReadOnlyList<IsekaiNativeVoxelEntry> entries = IsekaiNativeVoxelAssets.Assets;
        // Presizing to entries.Count lets the dictionary take every entry without growing and
        // rehashing during the loop. For 300 entries it reserves room for at least 300 up front.
        var result = new Dictionary<ContentKey, IsekaiNativeVoxelEntry>(entries.Count);
        // Add throws ArgumentException when a key repeats, unlike the indexer setter. Two entries
        // in Assets with the same Key therefore stop initialization, rather than the later one
        // silently replacing the earlier. Entries are inserted in list order, but lookups only
        // ever go by key.
        for (int i = 0; i < entries.Count; i++) result.Add(entries[i].Key, entries[i]);
        // The dictionary is returned as a concrete Dictionary but stored only through the
        // read-only ByKey field. No other reference to it outlives this method.
        return result;
    }

    /// <summary>
    /// Builds a voxel ContentDeclaration for a key found in the baked asset table. The result
    /// carries the key itself, ContentKind.Voxel, the constant 1, the entry's SourceHash and an
    /// empty ContentKey array. Of the entry, only SourceHash is read. A new declaration is built on
    /// every call and nothing is cached, so two calls with the same key give equal field values but
    /// are built separately.
    /// </summary>
    public static ContentDeclaration Declaration(ContentKey key)
    {
        // A key absent from IsekaiNativeVoxelAssets.Assets throws InvalidOperationException
        // instead of producing a default or partial declaration. The message appends the key's
        // string form. Being listed in Sources does not get a key past this check, because ByKey
        // is built from the asset table alone. A key present only in the hand-written Sources
        // list, for instance, ends here.
        if (!ByKey.TryGetValue(key, out IsekaiNativeVoxelEntry entry)) throw new InvalidOperationException("Natural Isekai voxel has no baked native authoring identity: " + key);
        // SourceHash is copied from the baked entry, so the declaration reports that entry's
        // recorded hash. Array.Empty returns a shared cached empty array, so repeated calls do not
        // allocate a new one, and the declaration lists no other keys.
        return new ContentDeclaration(key, ContentKind.Voxel, 1, entry.SourceHash, Array.Empty<ContentKey>());
    }
}
