/*
 * Builds a read-only catalog of voxel shape placement definitions and their item drops, and
 * validates them against a content registry and a shape graph. The constructor runs in three
 * passes. The first checks each placement and records it. The second checks each drop and records
 * it. The third cross-checks them: every placement needs a single-item reverse drop, all sibling
 * variants of its kind must drop that same item, and slab placements need a distinct merged slab
 * that drops two. After construction the dictionaries are never modified, and callers only read
 * them through handle lookups and a placement list sorted by handle.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.World;

public sealed class FrozenVoxelShapePlacementCatalog
{
    private readonly Dictionary<ContentHandle, VoxelShapePlacementDefinition> _placements;
    private readonly Dictionary<ContentHandle, VoxelShapeDropDefinition> _drops;
    /// <summary>
    /// Same placements as the dictionary, sorted by content handle and wrapped read-only so the
    /// Placements view cannot be changed by callers.
    /// </summary>
    private readonly System.Collections.ObjectModel.ReadOnlyCollection<VoxelShapePlacementDefinition> _orderedPlacements;

    public FrozenVoxelShapePlacementCatalog(
        FrozenContentRegistry content,
        FrozenVoxelShapeGraph graph,
        VoxelGridLayout layout,
        IEnumerable<VoxelShapePlacementDefinition> placements,
        IEnumerable<VoxelShapeDropDefinition> drops)
    {
        Content = content ?? throw new ArgumentNullException(nameof(content));
        Graph = graph ?? throw new ArgumentNullException(nameof(graph));
        Layout = layout ?? throw new ArgumentNullException(nameof(layout));
        if (placements is null)
            throw new ArgumentNullException(nameof(placements));
        if (drops is null)
            throw new ArgumentNullException(nameof(drops));

        _placements = new Dictionary<ContentHandle, VoxelShapePlacementDefinition>();
        List<VoxelShapePlacementDefinition> ordered = new();
        foreach (VoxelShapePlacementDefinition placement in placements)
        {
            if (placement is null)
                throw new ArgumentException("Placement definitions cannot be null.", nameof(placements));

            ValidateVoxel(content, placement.PlacementContent, "placement content");
            // The family is looked up by its default content and must be the very same instance
            // the graph holds, so a separately built family with equal handles is rejected.
            if (!graph.TryGetFamilyByDefault(placement.Family.DefaultContent, out VoxelShapeVariantFamily? graphFamily)
                || !ReferenceEquals(graphFamily, placement.Family))
                throw new ArgumentException("Placement family must belong to the supplied frozen shape graph.", nameof(placements));

            // An invalid merged-slab handle skips this check here; the slab pass below still
            // requires a matching two-item drop for slab placements.
            if (placement.MergedSlab.IsValid)
                ValidateVoxel(content, placement.MergedSlab, "merged slab content");

            // TryAdd rejects a second placement with the same content handle instead of silently
            // replacing the first.
            if (!_placements.TryAdd(placement.PlacementContent, placement))
                throw new ArgumentException("Placement content is declared more than once.", nameof(placements));

            ordered.Add(placement);
        }

        // Dictionary traversal order is not a semantic contract. One exhaustive handle order keeps
        // the placement list deterministic.
        ordered.Sort(static (left, right) => left.PlacementContent.CompareTo(right.PlacementContent));
        // The sort uses the handle's own CompareTo, so the list order depends only on the handles,
        // not on input order.
        _orderedPlacements = Array.AsReadOnly(ordered.ToArray());

        _drops = new Dictionary<ContentHandle, VoxelShapeDropDefinition>();
        foreach (VoxelShapeDropDefinition drop in drops)
        {
            ValidateVoxel(content, drop.Voxel, "drop voxel");
            // The voxel is checked first; the target must be declared as item content.
            if (content.GetDeclaration(drop.Item).Kind != ContentKind.Item)
                throw new ArgumentException("Shape drop target must be item content.", nameof(drops));
            if (!_drops.TryAdd(drop.Voxel, drop))
                throw new ArgumentException("Shape drop voxel is declared more than once.", nameof(drops));
        }

        // Tracks merged slab handles already claimed, so no two slab placements may share one.
        HashSet<ContentHandle> slabIdentities = new();
        foreach (VoxelShapePlacementDefinition placement in _orderedPlacements)
        {
            // Drops are cross-checked only after both dictionaries are complete, so drop order
            // relative to placements does not matter.
            if (!_drops.TryGetValue(placement.PlacementContent, out VoxelShapeDropDefinition placementDrop)
                || placementDrop.Quantity != 1)
                throw new ArgumentException("Every placement requires an explicit single-item reverse drop mapping.", nameof(drops));

            // Slab placements check both halves, so a lower-slab placement also requires the upper
            // slab to drop the same item. Any kind not listed throws.
            IEnumerable<ContentHandle> siblings = placement.Kind switch
            {
                VoxelShapePlacementKind.Slab => [placement.Family.LowerSlab, placement.Family.UpperSlab],
                VoxelShapePlacementKind.Stair => placement.Family.Stairs,
                VoxelShapePlacementKind.Fence => placement.Family.Fences,
                VoxelShapePlacementKind.Wall => placement.Family.Walls,
                _ => throw new ArgumentOutOfRangeException()
            };
            foreach (ContentHandle sibling in siblings)
            {
                if (!_drops.TryGetValue(sibling, out VoxelShapeDropDefinition siblingDrop)
                    || siblingDrop.Item != placementDrop.Item || siblingDrop.Quantity != 1)
                    throw new ArgumentException("Shape variants must return the same single inventory item.", nameof(drops));
            }

            if (placement.Kind == VoxelShapePlacementKind.Slab)
            {
                // A merged slab must be new to this catalog and must not be any variant handle
                // known to the graph, so it cannot be confused with a single slab or another
                // shape.
                if (!slabIdentities.Add(placement.MergedSlab) || graph.ContainsVariantHandle(placement.MergedSlab))
                    throw new ArgumentException("Merged slabs require distinct canonical voxel identities.", nameof(placements));
                if (!_drops.TryGetValue(placement.MergedSlab, out VoxelShapeDropDefinition mergedDrop)
                    || mergedDrop.Item != placementDrop.Item || mergedDrop.Quantity != 2)
                    throw new ArgumentException("A merged slab must return two of its placement item.", nameof(drops));
            }
        }
    }

    public FrozenContentRegistry Content { get; }
    public FrozenVoxelShapeGraph Graph { get; }
    public VoxelGridLayout Layout { get; }
    public IReadOnlyList<VoxelShapePlacementDefinition> Placements => _orderedPlacements;

    public bool TryGetPlacement(ContentHandle placementContent, out VoxelShapePlacementDefinition? placement)
        => _placements.TryGetValue(placementContent, out placement);

    public bool TryGetDrop(ContentHandle voxel, out VoxelShapeDropDefinition drop)
        => _drops.TryGetValue(voxel, out drop);

    /// <summary>
    /// The validity test runs first and short-circuits, so the registry is never asked about an
    /// invalid handle.
    /// </summary>
    private static void ValidateVoxel(FrozenContentRegistry content, ContentHandle handle, string label)
    {
        if (!handle.IsValid || content.GetDeclaration(handle).Kind != ContentKind.Voxel)
            throw new ArgumentException($"Shape {label} must resolve to voxel content.");
    }
}
