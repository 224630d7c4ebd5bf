/*
 * Holds static lookup tables for built-in voxel blocks: one maps each closed block to its open
 * variant, one lists the fence gates in both states, and one maps a placed block to its four
 * compass-facing variants. The tables are fixed at type initialization and exposed as read-only
 * lists, so callers can only read and search them. Facing variants and open variants are kept in
 * separate tables. A caller first picks the facing variant from Facings, then looks that key up in
 * Pairs to find its open form. For example, the placed AwningWindowNorthForestVoxel rotated east
 * gives AwningWindowEastForestVoxel, and Pairs maps that to AwningWindowEastForestOpenVoxel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.BuiltIn;

/// <summary>
/// Index and open/close variants for doors-style and wall-window voxel objects, including facing-specific clones.
/// </summary>
public static class IsekaiOpenableContent
{
    /// <summary>
    /// Builds one Facings entry keyed by the placed block, with its value always in the order
    /// north, east, south, west, so index 0 is north, 1 east, 2 south and 3 west. Callers that
    /// index by direction depend on this order, so reordering the parameters or the array would
    /// silently rotate every entry. The new array is reachable only through the read-only wrapper,
    /// so its contents cannot be changed through Facings.
    /// </summary>
    private static KeyValuePair<ContentKey, IReadOnlyList<ContentKey>> Facing(
        ContentKey placed,
        ContentKey north,
        ContentKey east,
        ContentKey south,
        ContentKey west)
        => new(placed, Array.AsReadOnly(new[] { north, east, south, west }));

    /// <summary>
    /// Each entry pairs a closed block (Key) with its open variant (Value), and it maps in that
    /// direction only. Open blocks never appear as keys. Going from open back to closed means
    /// searching the Values. The side-facing and directional awning and drop variants each have
    /// their own pair. This lets any variant picked from FacingList be opened without losing its
    /// direction, for example SlidingWindowSideSnowVoxel becomes SlidingWindowSideSnowOpenVoxel. A
    /// new openable block needs an entry here, or it has no open state.
    /// </summary>
    private static readonly KeyValuePair<ContentKey, ContentKey>[] PairList =
    {
        new(BuiltInWorldPackIds.FenceGateForestVoxel, BuiltInWorldPackIds.FenceGateForestOpenVoxel),
        new(BuiltInWorldPackIds.LatticeWindowForestVoxel, BuiltInWorldPackIds.LatticeWindowForestOpenVoxel),
        new(BuiltInWorldPackIds.LatticeWindowSideForestVoxel, BuiltInWorldPackIds.LatticeWindowSideForestOpenVoxel),
        new(BuiltInWorldPackIds.FenceGateGrassforestVoxel, BuiltInWorldPackIds.FenceGateGrassforestOpenVoxel),
        new(BuiltInWorldPackIds.LatticeWindowGrassforestVoxel, BuiltInWorldPackIds.LatticeWindowGrassforestOpenVoxel),
        new(BuiltInWorldPackIds.LatticeWindowSideGrassforestVoxel, BuiltInWorldPackIds.LatticeWindowSideGrassforestOpenVoxel),
        new(BuiltInWorldPackIds.FenceGateSavannahVoxel, BuiltInWorldPackIds.FenceGateSavannahOpenVoxel),
        new(BuiltInWorldPackIds.LatticeWindowSavannahVoxel, BuiltInWorldPackIds.LatticeWindowSavannahOpenVoxel),
        new(BuiltInWorldPackIds.LatticeWindowSideSavannahVoxel, BuiltInWorldPackIds.LatticeWindowSideSavannahOpenVoxel),
        new(BuiltInWorldPackIds.FenceGateSnowVoxel, BuiltInWorldPackIds.FenceGateSnowOpenVoxel),
        new(BuiltInWorldPackIds.LatticeWindowSnowVoxel, BuiltInWorldPackIds.LatticeWindowSnowOpenVoxel),
        new(BuiltInWorldPackIds.LatticeWindowSideSnowVoxel, BuiltInWorldPackIds.LatticeWindowSideSnowOpenVoxel),
        new(BuiltInWorldPackIds.FenceGateMossVoxel, BuiltInWorldPackIds.FenceGateMossOpenVoxel),
        new(BuiltInWorldPackIds.LatticeWindowMossVoxel, BuiltInWorldPackIds.LatticeWindowMossOpenVoxel),
        new(BuiltInWorldPackIds.LatticeWindowSideMossVoxel, BuiltInWorldPackIds.LatticeWindowSideMossOpenVoxel),
        new(BuiltInWorldPackIds.FenceGateAncientVoxel, BuiltInWorldPackIds.FenceGateAncientOpenVoxel),
        new(BuiltInWorldPackIds.LatticeWindowAncientVoxel, BuiltInWorldPackIds.LatticeWindowAncientOpenVoxel),
        new(BuiltInWorldPackIds.LatticeWindowSideAncientVoxel, BuiltInWorldPackIds.LatticeWindowSideAncientOpenVoxel),
        new(BuiltInWorldPackIds.FenceGateHqforestVoxel, BuiltInWorldPackIds.FenceGateHqforestOpenVoxel),
        new(BuiltInWorldPackIds.LatticeWindowHqforestVoxel, BuiltInWorldPackIds.LatticeWindowHqforestOpenVoxel),
        new(BuiltInWorldPackIds.LatticeWindowSideHqforestVoxel, BuiltInWorldPackIds.LatticeWindowSideHqforestOpenVoxel),
        new(BuiltInWorldPackIds.GlassWindowForestVoxel, BuiltInWorldPackIds.GlassWindowForestOpenVoxel),
        new(BuiltInWorldPackIds.GlassWindowSideForestVoxel, BuiltInWorldPackIds.GlassWindowSideForestOpenVoxel),
        new(BuiltInWorldPackIds.GlassDoorForestVoxel, BuiltInWorldPackIds.GlassDoorForestOpenVoxel),
        new(BuiltInWorldPackIds.GlassWindowGrassforestVoxel, BuiltInWorldPackIds.GlassWindowGrassforestOpenVoxel),
        new(BuiltInWorldPackIds.GlassWindowSideGrassforestVoxel, BuiltInWorldPackIds.GlassWindowSideGrassforestOpenVoxel),
        new(BuiltInWorldPackIds.GlassDoorGrassforestVoxel, BuiltInWorldPackIds.GlassDoorGrassforestOpenVoxel),
        new(BuiltInWorldPackIds.GlassWindowSavannahVoxel, BuiltInWorldPackIds.GlassWindowSavannahOpenVoxel),
        new(BuiltInWorldPackIds.GlassWindowSideSavannahVoxel, BuiltInWorldPackIds.GlassWindowSideSavannahOpenVoxel),
        new(BuiltInWorldPackIds.GlassDoorSavannahVoxel, BuiltInWorldPackIds.GlassDoorSavannahOpenVoxel),
        new(BuiltInWorldPackIds.GlassWindowSnowVoxel, BuiltInWorldPackIds.GlassWindowSnowOpenVoxel),
        new(BuiltInWorldPackIds.GlassWindowSideSnowVoxel, BuiltInWorldPackIds.GlassWindowSideSnowOpenVoxel),
        new(BuiltInWorldPackIds.GlassDoorSnowVoxel, BuiltInWorldPackIds.GlassDoorSnowOpenVoxel),
        new(BuiltInWorldPackIds.GlassWindowMossVoxel, BuiltInWorldPackIds.GlassWindowMossOpenVoxel),
        new(BuiltInWorldPackIds.GlassWindowSideMossVoxel, BuiltInWorldPackIds.GlassWindowSideMossOpenVoxel),
        new(BuiltInWorldPackIds.GlassDoorMossVoxel, BuiltInWorldPackIds.GlassDoorMossOpenVoxel),
        new(BuiltInWorldPackIds.GlassWindowAncientVoxel, BuiltInWorldPackIds.GlassWindowAncientOpenVoxel),
        new(BuiltInWorldPackIds.GlassWindowSideAncientVoxel, BuiltInWorldPackIds.GlassWindowSideAncientOpenVoxel),
        new(BuiltInWorldPackIds.GlassDoorAncientVoxel, BuiltInWorldPackIds.GlassDoorAncientOpenVoxel),
        new(BuiltInWorldPackIds.GlassWindowHqforestVoxel, BuiltInWorldPackIds.GlassWindowHqforestOpenVoxel),
        new(BuiltInWorldPackIds.GlassWindowSideHqforestVoxel, BuiltInWorldPackIds.GlassWindowSideHqforestOpenVoxel),
        new(BuiltInWorldPackIds.GlassDoorHqforestVoxel, BuiltInWorldPackIds.GlassDoorHqforestOpenVoxel),
        new(BuiltInWorldPackIds.GlassDoorSideForestVoxel, BuiltInWorldPackIds.GlassDoorSideForestOpenVoxel),
        new(BuiltInWorldPackIds.FenceGateSideForestVoxel, BuiltInWorldPackIds.FenceGateSideForestOpenVoxel),
        new(BuiltInWorldPackIds.SlidingWindowForestVoxel, BuiltInWorldPackIds.SlidingWindowForestOpenVoxel),
        new(BuiltInWorldPackIds.SlidingWindowSideForestVoxel, BuiltInWorldPackIds.SlidingWindowSideForestOpenVoxel),
        new(BuiltInWorldPackIds.AwningWindowNorthForestVoxel, BuiltInWorldPackIds.AwningWindowNorthForestOpenVoxel),
        new(BuiltInWorldPackIds.DropWindowNorthForestVoxel, BuiltInWorldPackIds.DropWindowNorthForestOpenVoxel),
        new(BuiltInWorldPackIds.AwningWindowEastForestVoxel, BuiltInWorldPackIds.AwningWindowEastForestOpenVoxel),
        new(BuiltInWorldPackIds.DropWindowEastForestVoxel, BuiltInWorldPackIds.DropWindowEastForestOpenVoxel),
        new(BuiltInWorldPackIds.AwningWindowSouthForestVoxel, BuiltInWorldPackIds.AwningWindowSouthForestOpenVoxel),
        new(BuiltInWorldPackIds.DropWindowSouthForestVoxel, BuiltInWorldPackIds.DropWindowSouthForestOpenVoxel),
        new(BuiltInWorldPackIds.AwningWindowWestForestVoxel, BuiltInWorldPackIds.AwningWindowWestForestOpenVoxel),
        new(BuiltInWorldPackIds.DropWindowWestForestVoxel, BuiltInWorldPackIds.DropWindowWestForestOpenVoxel),
        new(BuiltInWorldPackIds.GlassDoorSideGrassforestVoxel, BuiltInWorldPackIds.GlassDoorSideGrassforestOpenVoxel),
        new(BuiltInWorldPackIds.FenceGateSideGrassforestVoxel, BuiltInWorldPackIds.FenceGateSideGrassforestOpenVoxel),
        new(BuiltInWorldPackIds.SlidingWindowGrassforestVoxel, BuiltInWorldPackIds.SlidingWindowGrassforestOpenVoxel),
        new(BuiltInWorldPackIds.SlidingWindowSideGrassforestVoxel, BuiltInWorldPackIds.SlidingWindowSideGrassforestOpenVoxel),
        new(BuiltInWorldPackIds.AwningWindowNorthGrassforestVoxel, BuiltInWorldPackIds.AwningWindowNorthGrassforestOpenVoxel),
        new(BuiltInWorldPackIds.DropWindowNorthGrassforestVoxel, BuiltInWorldPackIds.DropWindowNorthGrassforestOpenVoxel),
        new(BuiltInWorldPackIds.AwningWindowEastGrassforestVoxel, BuiltInWorldPackIds.AwningWindowEastGrassforestOpenVoxel),
        new(BuiltInWorldPackIds.DropWindowEastGrassforestVoxel, BuiltInWorldPackIds.DropWindowEastGrassforestOpenVoxel),
        new(BuiltInWorldPackIds.AwningWindowSouthGrassforestVoxel, BuiltInWorldPackIds.AwningWindowSouthGrassforestOpenVoxel),
        new(BuiltInWorldPackIds.DropWindowSouthGrassforestVoxel, BuiltInWorldPackIds.DropWindowSouthGrassforestOpenVoxel),
        new(BuiltInWorldPackIds.AwningWindowWestGrassforestVoxel, BuiltInWorldPackIds.AwningWindowWestGrassforestOpenVoxel),
        new(BuiltInWorldPackIds.DropWindowWestGrassforestVoxel, BuiltInWorldPackIds.DropWindowWestGrassforestOpenVoxel),
        new(BuiltInWorldPackIds.GlassDoorSideSavannahVoxel, BuiltInWorldPackIds.GlassDoorSideSavannahOpenVoxel),
        new(BuiltInWorldPackIds.FenceGateSideSavannahVoxel, BuiltInWorldPackIds.FenceGateSideSavannahOpenVoxel),
        new(BuiltInWorldPackIds.SlidingWindowSavannahVoxel, BuiltInWorldPackIds.SlidingWindowSavannahOpenVoxel),
        new(BuiltInWorldPackIds.SlidingWindowSideSavannahVoxel, BuiltInWorldPackIds.SlidingWindowSideSavannahOpenVoxel),
        new(BuiltInWorldPackIds.AwningWindowNorthSavannahVoxel, BuiltInWorldPackIds.AwningWindowNorthSavannahOpenVoxel),
        new(BuiltInWorldPackIds.DropWindowNorthSavannahVoxel, BuiltInWorldPackIds.DropWindowNorthSavannahOpenVoxel),
        new(BuiltInWorldPackIds.AwningWindowEastSavannahVoxel, BuiltInWorldPackIds.AwningWindowEastSavannahOpenVoxel),
        new(BuiltInWorldPackIds.DropWindowEastSavannahVoxel, BuiltInWorldPackIds.DropWindowEastSavannahOpenVoxel),
        new(BuiltInWorldPackIds.AwningWindowSouthSavannahVoxel, BuiltInWorldPackIds.AwningWindowSouthSavannahOpenVoxel),
        new(BuiltInWorldPackIds.DropWindowSouthSavannahVoxel, BuiltInWorldPackIds.DropWindowSouthSavannahOpenVoxel),
        new(BuiltInWorldPackIds.AwningWindowWestSavannahVoxel, BuiltInWorldPackIds.AwningWindowWestSavannahOpenVoxel),
        new(BuiltInWorldPackIds.DropWindowWestSavannahVoxel, BuiltInWorldPackIds.DropWindowWestSavannahOpenVoxel),
        new(BuiltInWorldPackIds.GlassDoorSideSnowVoxel, BuiltInWorldPackIds.GlassDoorSideSnowOpenVoxel),
        new(BuiltInWorldPackIds.FenceGateSideSnowVoxel, BuiltInWorldPackIds.FenceGateSideSnowOpenVoxel),
        new(BuiltInWorldPackIds.SlidingWindowSnowVoxel, BuiltInWorldPackIds.SlidingWindowSnowOpenVoxel),
        new(BuiltInWorldPackIds.SlidingWindowSideSnowVoxel, BuiltInWorldPackIds.SlidingWindowSideSnowOpenVoxel),
        new(BuiltInWorldPackIds.AwningWindowNorthSnowVoxel, BuiltInWorldPackIds.AwningWindowNorthSnowOpenVoxel),
        new(BuiltInWorldPackIds.DropWindowNorthSnowVoxel, BuiltInWorldPackIds.DropWindowNorthSnowOpenVoxel),
        new(BuiltInWorldPackIds.AwningWindowEastSnowVoxel, BuiltInWorldPackIds.AwningWindowEastSnowOpenVoxel),
        new(BuiltInWorldPackIds.DropWindowEastSnowVoxel, BuiltInWorldPackIds.DropWindowEastSnowOpenVoxel),
        new(BuiltInWorldPackIds.AwningWindowSouthSnowVoxel, BuiltInWorldPackIds.AwningWindowSouthSnowOpenVoxel),
        new(BuiltInWorldPackIds.DropWindowSouthSnowVoxel, BuiltInWorldPackIds.DropWindowSouthSnowOpenVoxel),
        new(BuiltInWorldPackIds.AwningWindowWestSnowVoxel, BuiltInWorldPackIds.AwningWindowWestSnowOpenVoxel),
        new(BuiltInWorldPackIds.DropWindowWestSnowVoxel, BuiltInWorldPackIds.DropWindowWestSnowOpenVoxel),
        new(BuiltInWorldPackIds.GlassDoorSideMossVoxel, BuiltInWorldPackIds.GlassDoorSideMossOpenVoxel),
        new(BuiltInWorldPackIds.FenceGateSideMossVoxel, BuiltInWorldPackIds.FenceGateSideMossOpenVoxel),
        new(BuiltInWorldPackIds.SlidingWindowMossVoxel, BuiltInWorldPackIds.SlidingWindowMossOpenVoxel),
        new(BuiltInWorldPackIds.SlidingWindowSideMossVoxel, BuiltInWorldPackIds.SlidingWindowSideMossOpenVoxel),
        new(BuiltInWorldPackIds.AwningWindowNorthMossVoxel, BuiltInWorldPackIds.AwningWindowNorthMossOpenVoxel),
        new(BuiltInWorldPackIds.DropWindowNorthMossVoxel, BuiltInWorldPackIds.DropWindowNorthMossOpenVoxel),
        new(BuiltInWorldPackIds.AwningWindowEastMossVoxel, BuiltInWorldPackIds.AwningWindowEastMossOpenVoxel),
        new(BuiltInWorldPackIds.DropWindowEastMossVoxel, BuiltInWorldPackIds.DropWindowEastMossOpenVoxel),
        new(BuiltInWorldPackIds.AwningWindowSouthMossVoxel, BuiltInWorldPackIds.AwningWindowSouthMossOpenVoxel),
        new(BuiltInWorldPackIds.DropWindowSouthMossVoxel, BuiltInWorldPackIds.DropWindowSouthMossOpenVoxel),
        new(BuiltInWorldPackIds.AwningWindowWestMossVoxel, BuiltInWorldPackIds.AwningWindowWestMossOpenVoxel),
        new(BuiltInWorldPackIds.DropWindowWestMossVoxel, BuiltInWorldPackIds.DropWindowWestMossOpenVoxel),
        new(BuiltInWorldPackIds.GlassDoorSideAncientVoxel, BuiltInWorldPackIds.GlassDoorSideAncientOpenVoxel),
        new(BuiltInWorldPackIds.FenceGateSideAncientVoxel, BuiltInWorldPackIds.FenceGateSideAncientOpenVoxel),
        new(BuiltInWorldPackIds.SlidingWindowAncientVoxel, BuiltInWorldPackIds.SlidingWindowAncientOpenVoxel),
        new(BuiltInWorldPackIds.SlidingWindowSideAncientVoxel, BuiltInWorldPackIds.SlidingWindowSideAncientOpenVoxel),
        new(BuiltInWorldPackIds.AwningWindowNorthAncientVoxel, BuiltInWorldPackIds.AwningWindowNorthAncientOpenVoxel),
        new(BuiltInWorldPackIds.DropWindowNorthAncientVoxel, BuiltInWorldPackIds.DropWindowNorthAncientOpenVoxel),
        new(BuiltInWorldPackIds.AwningWindowEastAncientVoxel, BuiltInWorldPackIds.AwningWindowEastAncientOpenVoxel),
        new(BuiltInWorldPackIds.DropWindowEastAncientVoxel, BuiltInWorldPackIds.DropWindowEastAncientOpenVoxel),
        new(BuiltInWorldPackIds.AwningWindowSouthAncientVoxel, BuiltInWorldPackIds.AwningWindowSouthAncientOpenVoxel),
        new(BuiltInWorldPackIds.DropWindowSouthAncientVoxel, BuiltInWorldPackIds.DropWindowSouthAncientOpenVoxel),
        new(BuiltInWorldPackIds.AwningWindowWestAncientVoxel, BuiltInWorldPackIds.AwningWindowWestAncientOpenVoxel),
        new(BuiltInWorldPackIds.DropWindowWestAncientVoxel, BuiltInWorldPackIds.DropWindowWestAncientOpenVoxel),
        new(BuiltInWorldPackIds.GlassDoorSideHqforestVoxel, BuiltInWorldPackIds.GlassDoorSideHqforestOpenVoxel),
        new(BuiltInWorldPackIds.FenceGateSideHqforestVoxel, BuiltInWorldPackIds.FenceGateSideHqforestOpenVoxel),
        new(BuiltInWorldPackIds.SlidingWindowHqforestVoxel, BuiltInWorldPackIds.SlidingWindowHqforestOpenVoxel),
        new(BuiltInWorldPackIds.SlidingWindowSideHqforestVoxel, BuiltInWorldPackIds.SlidingWindowSideHqforestOpenVoxel),
        new(BuiltInWorldPackIds.AwningWindowNorthHqforestVoxel, BuiltInWorldPackIds.AwningWindowNorthHqforestOpenVoxel),
        new(BuiltInWorldPackIds.DropWindowNorthHqforestVoxel, BuiltInWorldPackIds.DropWindowNorthHqforestOpenVoxel),
        new(BuiltInWorldPackIds.AwningWindowEastHqforestVoxel, BuiltInWorldPackIds.AwningWindowEastHqforestOpenVoxel),
        new(BuiltInWorldPackIds.DropWindowEastHqforestVoxel, BuiltInWorldPackIds.DropWindowEastHqforestOpenVoxel),
        new(BuiltInWorldPackIds.AwningWindowSouthHqforestVoxel, BuiltInWorldPackIds.AwningWindowSouthHqforestOpenVoxel),
        new(BuiltInWorldPackIds.DropWindowSouthHqforestVoxel, BuiltInWorldPackIds.DropWindowSouthHqforestOpenVoxel),
        new(BuiltInWorldPackIds.AwningWindowWestHqforestVoxel, BuiltInWorldPackIds.AwningWindowWestHqforestOpenVoxel),
        new(BuiltInWorldPackIds.DropWindowWestHqforestVoxel, BuiltInWorldPackIds.DropWindowWestHqforestOpenVoxel),
    };

    /// <summary>
    /// Lists each fence gate, front and side variants across all biomes, in both its closed and
    /// open form, so a membership test succeeds whichever state the block is in. Each closed gate
    /// listed here is also a key in PairList with its open partner listed beside it. A new gate
    /// therefore needs both of its keys added here and its pair added to PairList.
    /// </summary>
    private static readonly ContentKey[] GateList =
    {
        BuiltInWorldPackIds.FenceGateForestVoxel,
        BuiltInWorldPackIds.FenceGateForestOpenVoxel,
        BuiltInWorldPackIds.FenceGateGrassforestVoxel,
        BuiltInWorldPackIds.FenceGateGrassforestOpenVoxel,
        BuiltInWorldPackIds.FenceGateSavannahVoxel,
        BuiltInWorldPackIds.FenceGateSavannahOpenVoxel,
        BuiltInWorldPackIds.FenceGateSnowVoxel,
        BuiltInWorldPackIds.FenceGateSnowOpenVoxel,
        BuiltInWorldPackIds.FenceGateMossVoxel,
        BuiltInWorldPackIds.FenceGateMossOpenVoxel,
        BuiltInWorldPackIds.FenceGateAncientVoxel,
        BuiltInWorldPackIds.FenceGateAncientOpenVoxel,
        BuiltInWorldPackIds.FenceGateHqforestVoxel,
        BuiltInWorldPackIds.FenceGateHqforestOpenVoxel,
        BuiltInWorldPackIds.FenceGateSideForestVoxel,
        BuiltInWorldPackIds.FenceGateSideForestOpenVoxel,
        BuiltInWorldPackIds.FenceGateSideGrassforestVoxel,
        BuiltInWorldPackIds.FenceGateSideGrassforestOpenVoxel,
        BuiltInWorldPackIds.FenceGateSideSavannahVoxel,
        BuiltInWorldPackIds.FenceGateSideSavannahOpenVoxel,
        BuiltInWorldPackIds.FenceGateSideSnowVoxel,
        BuiltInWorldPackIds.FenceGateSideSnowOpenVoxel,
        BuiltInWorldPackIds.FenceGateSideMossVoxel,
        BuiltInWorldPackIds.FenceGateSideMossOpenVoxel,
        BuiltInWorldPackIds.FenceGateSideAncientVoxel,
        BuiltInWorldPackIds.FenceGateSideAncientOpenVoxel,
        BuiltInWorldPackIds.FenceGateSideHqforestVoxel,
        BuiltInWorldPackIds.FenceGateSideHqforestOpenVoxel,
    };

    /// <summary>
    /// Must stay above the Facings property, because static initializers run in textual order and
    /// Facings reads this array when it is initialized. If moved below, Facings would read a null
    /// array and type initialization would fail. Roof slopes and the awning and drop windows use
    /// four distinct keys, with the north key doubling as the placed key. The other windows, doors
    /// and gates are symmetric, so north and south reuse the front block and east and west use its
    /// Side variant. For example, LatticeWindowForestVoxel at index 1 (east) gives
    /// LatticeWindowSideForestVoxel. Only closed blocks appear here; their open forms come from
    /// PairList.
    /// </summary>
    private static readonly KeyValuePair<ContentKey, IReadOnlyList<ContentKey>>[] FacingList =
    {
        Facing(
            ContentKey.Parse("isekai:voxel/roof_slope_tile_north"),
            ContentKey.Parse("isekai:voxel/roof_slope_tile_north"),
            ContentKey.Parse("isekai:voxel/roof_slope_tile_east"),
            ContentKey.Parse("isekai:voxel/roof_slope_tile_south"),
            ContentKey.Parse("isekai:voxel/roof_slope_tile_west")),
        Facing(
            ContentKey.Parse("isekai:voxel/roof_slope_timber_north"),
            ContentKey.Parse("isekai:voxel/roof_slope_timber_north"),
            ContentKey.Parse("isekai:voxel/roof_slope_timber_east"),
            ContentKey.Parse("isekai:voxel/roof_slope_timber_south"),
            ContentKey.Parse("isekai:voxel/roof_slope_timber_west")),
        Facing(
            BuiltInWorldPackIds.LatticeWindowForestVoxel,
            BuiltInWorldPackIds.LatticeWindowForestVoxel,
            BuiltInWorldPackIds.LatticeWindowSideForestVoxel,
            BuiltInWorldPackIds.LatticeWindowForestVoxel,
            BuiltInWorldPackIds.LatticeWindowSideForestVoxel),
        Facing(
            BuiltInWorldPackIds.GlassWindowForestVoxel,
            BuiltInWorldPackIds.GlassWindowForestVoxel,
            BuiltInWorldPackIds.GlassWindowSideForestVoxel,
            BuiltInWorldPackIds.GlassWindowForestVoxel,
            BuiltInWorldPackIds.GlassWindowSideForestVoxel),
        Facing(
            BuiltInWorldPackIds.LatticeWindowGrassforestVoxel,
            BuiltInWorldPackIds.LatticeWindowGrassforestVoxel,
            BuiltInWorldPackIds.LatticeWindowSideGrassforestVoxel,
            BuiltInWorldPackIds.LatticeWindowGrassforestVoxel,
            BuiltInWorldPackIds.LatticeWindowSideGrassforestVoxel),
        Facing(
            BuiltInWorldPackIds.GlassWindowGrassforestVoxel,
            BuiltInWorldPackIds.GlassWindowGrassforestVoxel,
            BuiltInWorldPackIds.GlassWindowSideGrassforestVoxel,
            BuiltInWorldPackIds.GlassWindowGrassforestVoxel,
            BuiltInWorldPackIds.GlassWindowSideGrassforestVoxel),
        Facing(
            BuiltInWorldPackIds.LatticeWindowSavannahVoxel,
            BuiltInWorldPackIds.LatticeWindowSavannahVoxel,
            BuiltInWorldPackIds.LatticeWindowSideSavannahVoxel,
            BuiltInWorldPackIds.LatticeWindowSavannahVoxel,
            BuiltInWorldPackIds.LatticeWindowSideSavannahVoxel),
        Facing(
            BuiltInWorldPackIds.GlassWindowSavannahVoxel,
            BuiltInWorldPackIds.GlassWindowSavannahVoxel,
            BuiltInWorldPackIds.GlassWindowSideSavannahVoxel,
            BuiltInWorldPackIds.GlassWindowSavannahVoxel,
            BuiltInWorldPackIds.GlassWindowSideSavannahVoxel),
        Facing(
            BuiltInWorldPackIds.LatticeWindowSnowVoxel,
            BuiltInWorldPackIds.LatticeWindowSnowVoxel,
            BuiltInWorldPackIds.LatticeWindowSideSnowVoxel,
            BuiltInWorldPackIds.LatticeWindowSnowVoxel,
            BuiltInWorldPackIds.LatticeWindowSideSnowVoxel),
        Facing(
            BuiltInWorldPackIds.GlassWindowSnowVoxel,
            BuiltInWorldPackIds.GlassWindowSnowVoxel,
            BuiltInWorldPackIds.GlassWindowSideSnowVoxel,
            BuiltInWorldPackIds.GlassWindowSnowVoxel,
            BuiltInWorldPackIds.GlassWindowSideSnowVoxel),
        Facing(
            BuiltInWorldPackIds.LatticeWindowMossVoxel,
            BuiltInWorldPackIds.LatticeWindowMossVoxel,
            BuiltInWorldPackIds.LatticeWindowSideMossVoxel,
            BuiltInWorldPackIds.LatticeWindowMossVoxel,
            BuiltInWorldPackIds.LatticeWindowSideMossVoxel),
        Facing(
            BuiltInWorldPackIds.GlassWindowMossVoxel,
            BuiltInWorldPackIds.GlassWindowMossVoxel,
            BuiltInWorldPackIds.GlassWindowSideMossVoxel,
            BuiltInWorldPackIds.GlassWindowMossVoxel,
            BuiltInWorldPackIds.GlassWindowSideMossVoxel),
        Facing(
            BuiltInWorldPackIds.LatticeWindowAncientVoxel,
            BuiltInWorldPackIds.LatticeWindowAncientVoxel,
            BuiltInWorldPackIds.LatticeWindowSideAncientVoxel,
            BuiltInWorldPackIds.LatticeWindowAncientVoxel,
            BuiltInWorldPackIds.LatticeWindowSideAncientVoxel),
        Facing(
            BuiltInWorldPackIds.GlassWindowAncientVoxel,
            BuiltInWorldPackIds.GlassWindowAncientVoxel,
            BuiltInWorldPackIds.GlassWindowSideAncientVoxel,
            BuiltInWorldPackIds.GlassWindowAncientVoxel,
            BuiltInWorldPackIds.GlassWindowSideAncientVoxel),
        Facing(
            BuiltInWorldPackIds.LatticeWindowHqforestVoxel,
            BuiltInWorldPackIds.LatticeWindowHqforestVoxel,
            BuiltInWorldPackIds.LatticeWindowSideHqforestVoxel,
            BuiltInWorldPackIds.LatticeWindowHqforestVoxel,
            BuiltInWorldPackIds.LatticeWindowSideHqforestVoxel),
        Facing(
            BuiltInWorldPackIds.GlassWindowHqforestVoxel,
            BuiltInWorldPackIds.GlassWindowHqforestVoxel,
            BuiltInWorldPackIds.GlassWindowSideHqforestVoxel,
            BuiltInWorldPackIds.GlassWindowHqforestVoxel,
            BuiltInWorldPackIds.GlassWindowSideHqforestVoxel),
        Facing(
            BuiltInWorldPackIds.SlidingWindowForestVoxel,
            BuiltInWorldPackIds.SlidingWindowForestVoxel,
            BuiltInWorldPackIds.SlidingWindowSideForestVoxel,
            BuiltInWorldPackIds.SlidingWindowForestVoxel,
            BuiltInWorldPackIds.SlidingWindowSideForestVoxel),
        Facing(
            BuiltInWorldPackIds.GlassDoorForestVoxel,
            BuiltInWorldPackIds.GlassDoorForestVoxel,
            BuiltInWorldPackIds.GlassDoorSideForestVoxel,
            BuiltInWorldPackIds.GlassDoorForestVoxel,
            BuiltInWorldPackIds.GlassDoorSideForestVoxel),
        Facing(
            BuiltInWorldPackIds.FenceGateForestVoxel,
            BuiltInWorldPackIds.FenceGateForestVoxel,
            BuiltInWorldPackIds.FenceGateSideForestVoxel,
            BuiltInWorldPackIds.FenceGateForestVoxel,
            BuiltInWorldPackIds.FenceGateSideForestVoxel),
        Facing(
            BuiltInWorldPackIds.AwningWindowNorthForestVoxel,
            BuiltInWorldPackIds.AwningWindowNorthForestVoxel,
            BuiltInWorldPackIds.AwningWindowEastForestVoxel,
            BuiltInWorldPackIds.AwningWindowSouthForestVoxel,
            BuiltInWorldPackIds.AwningWindowWestForestVoxel),
        Facing(
            BuiltInWorldPackIds.DropWindowNorthForestVoxel,
            BuiltInWorldPackIds.DropWindowNorthForestVoxel,
            BuiltInWorldPackIds.DropWindowEastForestVoxel,
            BuiltInWorldPackIds.DropWindowSouthForestVoxel,
            BuiltInWorldPackIds.DropWindowWestForestVoxel),
        Facing(
            BuiltInWorldPackIds.SlidingWindowGrassforestVoxel,
            BuiltInWorldPackIds.SlidingWindowGrassforestVoxel,
            BuiltInWorldPackIds.SlidingWindowSideGrassforestVoxel,
            BuiltInWorldPackIds.SlidingWindowGrassforestVoxel,
            BuiltInWorldPackIds.SlidingWindowSideGrassforestVoxel),
        Facing(
            BuiltInWorldPackIds.GlassDoorGrassforestVoxel,
            BuiltInWorldPackIds.GlassDoorGrassforestVoxel,
            BuiltInWorldPackIds.GlassDoorSideGrassforestVoxel,
            BuiltInWorldPackIds.GlassDoorGrassforestVoxel,
            BuiltInWorldPackIds.GlassDoorSideGrassforestVoxel),
        Facing(
            BuiltInWorldPackIds.FenceGateGrassforestVoxel,
            BuiltInWorldPackIds.FenceGateGrassforestVoxel,
            BuiltInWorldPackIds.FenceGateSideGrassforestVoxel,
            BuiltInWorldPackIds.FenceGateGrassforestVoxel,
            BuiltInWorldPackIds.FenceGateSideGrassforestVoxel),
        Facing(
            BuiltInWorldPackIds.AwningWindowNorthGrassforestVoxel,
            BuiltInWorldPackIds.AwningWindowNorthGrassforestVoxel,
            BuiltInWorldPackIds.AwningWindowEastGrassforestVoxel,
            BuiltInWorldPackIds.AwningWindowSouthGrassforestVoxel,
            BuiltInWorldPackIds.AwningWindowWestGrassforestVoxel),
        Facing(
            BuiltInWorldPackIds.DropWindowNorthGrassforestVoxel,
            BuiltInWorldPackIds.DropWindowNorthGrassforestVoxel,
            BuiltInWorldPackIds.DropWindowEastGrassforestVoxel,
            BuiltInWorldPackIds.DropWindowSouthGrassforestVoxel,
            BuiltInWorldPackIds.DropWindowWestGrassforestVoxel),
        Facing(
            BuiltInWorldPackIds.SlidingWindowSavannahVoxel,
            BuiltInWorldPackIds.SlidingWindowSavannahVoxel,
            BuiltInWorldPackIds.SlidingWindowSideSavannahVoxel,
            BuiltInWorldPackIds.SlidingWindowSavannahVoxel,
            BuiltInWorldPackIds.SlidingWindowSideSavannahVoxel),
        Facing(
            BuiltInWorldPackIds.GlassDoorSavannahVoxel,
            BuiltInWorldPackIds.GlassDoorSavannahVoxel,
            BuiltInWorldPackIds.GlassDoorSideSavannahVoxel,
            BuiltInWorldPackIds.GlassDoorSavannahVoxel,
            BuiltInWorldPackIds.GlassDoorSideSavannahVoxel),
        Facing(
            BuiltInWorldPackIds.FenceGateSavannahVoxel,
            BuiltInWorldPackIds.FenceGateSavannahVoxel,
            BuiltInWorldPackIds.FenceGateSideSavannahVoxel,
            BuiltInWorldPackIds.FenceGateSavannahVoxel,
            BuiltInWorldPackIds.FenceGateSideSavannahVoxel),
        Facing(
            BuiltInWorldPackIds.AwningWindowNorthSavannahVoxel,
            BuiltInWorldPackIds.AwningWindowNorthSavannahVoxel,
            BuiltInWorldPackIds.AwningWindowEastSavannahVoxel,
            BuiltInWorldPackIds.AwningWindowSouthSavannahVoxel,
            BuiltInWorldPackIds.AwningWindowWestSavannahVoxel),
        Facing(
            BuiltInWorldPackIds.DropWindowNorthSavannahVoxel,
            BuiltInWorldPackIds.DropWindowNorthSavannahVoxel,
            BuiltInWorldPackIds.DropWindowEastSavannahVoxel,
            BuiltInWorldPackIds.DropWindowSouthSavannahVoxel,
            BuiltInWorldPackIds.DropWindowWestSavannahVoxel),
        Facing(
            BuiltInWorldPackIds.SlidingWindowSnowVoxel,
            BuiltInWorldPackIds.SlidingWindowSnowVoxel,
            BuiltInWorldPackIds.SlidingWindowSideSnowVoxel,
            BuiltInWorldPackIds.SlidingWindowSnowVoxel,
            BuiltInWorldPackIds.SlidingWindowSideSnowVoxel),
        Facing(
            BuiltInWorldPackIds.GlassDoorSnowVoxel,
            BuiltInWorldPackIds.GlassDoorSnowVoxel,
            BuiltInWorldPackIds.GlassDoorSideSnowVoxel,
            BuiltInWorldPackIds.GlassDoorSnowVoxel,
            BuiltInWorldPackIds.GlassDoorSideSnowVoxel),
        Facing(
            BuiltInWorldPackIds.FenceGateSnowVoxel,
            BuiltInWorldPackIds.FenceGateSnowVoxel,
            BuiltInWorldPackIds.FenceGateSideSnowVoxel,
            BuiltInWorldPackIds.FenceGateSnowVoxel,
            BuiltInWorldPackIds.FenceGateSideSnowVoxel),
        Facing(
            BuiltInWorldPackIds.AwningWindowNorthSnowVoxel,
            BuiltInWorldPackIds.AwningWindowNorthSnowVoxel,
            BuiltInWorldPackIds.AwningWindowEastSnowVoxel,
            BuiltInWorldPackIds.AwningWindowSouthSnowVoxel,
            BuiltInWorldPackIds.AwningWindowWestSnowVoxel),
        Facing(
            BuiltInWorldPackIds.DropWindowNorthSnowVoxel,
            BuiltInWorldPackIds.DropWindowNorthSnowVoxel,
            BuiltInWorldPackIds.DropWindowEastSnowVoxel,
            BuiltInWorldPackIds.DropWindowSouthSnowVoxel,
            BuiltInWorldPackIds.DropWindowWestSnowVoxel),
        Facing(
            BuiltInWorldPackIds.SlidingWindowMossVoxel,
            BuiltInWorldPackIds.SlidingWindowMossVoxel,
            BuiltInWorldPackIds.SlidingWindowSideMossVoxel,
            BuiltInWorldPackIds.SlidingWindowMossVoxel,
            BuiltInWorldPackIds.SlidingWindowSideMossVoxel),
        Facing(
            BuiltInWorldPackIds.GlassDoorMossVoxel,
            BuiltInWorldPackIds.GlassDoorMossVoxel,
            BuiltInWorldPackIds.GlassDoorSideMossVoxel,
            BuiltInWorldPackIds.GlassDoorMossVoxel,
            BuiltInWorldPackIds.GlassDoorSideMossVoxel),
        Facing(
            BuiltInWorldPackIds.FenceGateMossVoxel,
            BuiltInWorldPackIds.FenceGateMossVoxel,
            BuiltInWorldPackIds.FenceGateSideMossVoxel,
            BuiltInWorldPackIds.FenceGateMossVoxel,
            BuiltInWorldPackIds.FenceGateSideMossVoxel),
        Facing(
            BuiltInWorldPackIds.AwningWindowNorthMossVoxel,
            BuiltInWorldPackIds.AwningWindowNorthMossVoxel,
            BuiltInWorldPackIds.AwningWindowEastMossVoxel,
            BuiltInWorldPackIds.AwningWindowSouthMossVoxel,
            BuiltInWorldPackIds.AwningWindowWestMossVoxel),
        Facing(
            BuiltInWorldPackIds.DropWindowNorthMossVoxel,
            BuiltInWorldPackIds.DropWindowNorthMossVoxel,
            BuiltInWorldPackIds.DropWindowEastMossVoxel,
            BuiltInWorldPackIds.DropWindowSouthMossVoxel,
            BuiltInWorldPackIds.DropWindowWestMossVoxel),
        Facing(
            BuiltInWorldPackIds.SlidingWindowAncientVoxel,
            BuiltInWorldPackIds.SlidingWindowAncientVoxel,
            BuiltInWorldPackIds.SlidingWindowSideAncientVoxel,
            BuiltInWorldPackIds.SlidingWindowAncientVoxel,
            BuiltInWorldPackIds.SlidingWindowSideAncientVoxel),
        Facing(
            BuiltInWorldPackIds.GlassDoorAncientVoxel,
            BuiltInWorldPackIds.GlassDoorAncientVoxel,
            BuiltInWorldPackIds.GlassDoorSideAncientVoxel,
            BuiltInWorldPackIds.GlassDoorAncientVoxel,
            BuiltInWorldPackIds.GlassDoorSideAncientVoxel),
        Facing(
            BuiltInWorldPackIds.FenceGateAncientVoxel,
            BuiltInWorldPackIds.FenceGateAncientVoxel,
            BuiltInWorldPackIds.FenceGateSideAncientVoxel,
            BuiltInWorldPackIds.FenceGateAncientVoxel,
            BuiltInWorldPackIds.FenceGateSideAncientVoxel),
        Facing(
            BuiltInWorldPackIds.AwningWindowNorthAncientVoxel,
            BuiltInWorldPackIds.AwningWindowNorthAncientVoxel,
            BuiltInWorldPackIds.AwningWindowEastAncientVoxel,
            BuiltInWorldPackIds.AwningWindowSouthAncientVoxel,
            BuiltInWorldPackIds.AwningWindowWestAncientVoxel),
        Facing(
            BuiltInWorldPackIds.DropWindowNorthAncientVoxel,
            BuiltInWorldPackIds.DropWindowNorthAncientVoxel,
            BuiltInWorldPackIds.DropWindowEastAncientVoxel,
            BuiltInWorldPackIds.DropWindowSouthAncientVoxel,
            BuiltInWorldPackIds.DropWindowWestAncientVoxel),
        Facing(
            BuiltInWorldPackIds.SlidingWindowHqforestVoxel,
            BuiltInWorldPackIds.SlidingWindowHqforestVoxel,
            BuiltInWorldPackIds.SlidingWindowSideHqforestVoxel,
            BuiltInWorldPackIds.SlidingWindowHqforestVoxel,
            BuiltInWorldPackIds.SlidingWindowSideHqforestVoxel),
        Facing(
            BuiltInWorldPackIds.GlassDoorHqforestVoxel,
            BuiltInWorldPackIds.GlassDoorHqforestVoxel,
            BuiltInWorldPackIds.GlassDoorSideHqforestVoxel,
            BuiltInWorldPackIds.GlassDoorHqforestVoxel,
            BuiltInWorldPackIds.GlassDoorSideHqforestVoxel),
        Facing(
            BuiltInWorldPackIds.FenceGateHqforestVoxel,
            BuiltInWorldPackIds.FenceGateHqforestVoxel,
            BuiltInWorldPackIds.FenceGateSideHqforestVoxel,
            BuiltInWorldPackIds.FenceGateHqforestVoxel,
            BuiltInWorldPackIds.FenceGateSideHqforestVoxel),
        Facing(
            BuiltInWorldPackIds.AwningWindowNorthHqforestVoxel,
            BuiltInWorldPackIds.AwningWindowNorthHqforestVoxel,
            BuiltInWorldPackIds.AwningWindowEastHqforestVoxel,
            BuiltInWorldPackIds.AwningWindowSouthHqforestVoxel,
            BuiltInWorldPackIds.AwningWindowWestHqforestVoxel),
        Facing(
            BuiltInWorldPackIds.DropWindowNorthHqforestVoxel,
            BuiltInWorldPackIds.DropWindowNorthHqforestVoxel,
            BuiltInWorldPackIds.DropWindowEastHqforestVoxel,
            BuiltInWorldPackIds.DropWindowSouthHqforestVoxel,
            BuiltInWorldPackIds.DropWindowWestHqforestVoxel),
    };

    /// <summary>Maps placed block → its north, east, south and west variants.</summary>
    public static IReadOnlyList<KeyValuePair<ContentKey, IReadOnlyList<ContentKey>>> Facings { get; } =
        Array.AsReadOnly(FacingList.Concat(IsekaiFurnitureContent.Facings()).ToArray());

    /// <summary>Maps closed block → its open variant.</summary>
    public static IReadOnlyList<KeyValuePair<ContentKey, ContentKey>> Pairs { get; } =
        Array.AsReadOnly(PairList);

    /// <summary>Gate blocks, closed and open.</summary>
    public static IReadOnlyList<ContentKey> Gates { get; } = Array.AsReadOnly(GateList);
}
