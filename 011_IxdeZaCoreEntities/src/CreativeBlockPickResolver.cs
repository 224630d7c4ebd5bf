using System;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Entities;

/// <summary>
/// Composite success or one exhaustive, typed reason why a selected voxel has no
/// handle-native creative grant identity.
/// </summary>
public readonly struct CreativeBlockPickResult
{
    /// <summary>
    /// On failure ItemKey is left at default and must only be read when IsResolved.
    /// </summary>
    private CreativeBlockPickResult(
        CreativeBlockPickResolution resolution,
        ContentKey itemKey)
    {
        Resolution = resolution;
        ItemKey = itemKey;
    }

    public CreativeBlockPickResolution Resolution { get; }
    public ContentKey ItemKey { get; }
    public bool IsResolved =>
        Resolution == CreativeBlockPickResolution.Resolved;

    internal static CreativeBlockPickResult Failure(
        CreativeBlockPickResolution resolution) =>
        new(resolution, default);

    internal static CreativeBlockPickResult Success(ContentKey itemKey) =>
        new(CreativeBlockPickResolution.Resolved, itemKey);
}

/// <summary>
/// Turns an already selected visible voxel content identity into the public
/// creative entry identity used for the subsequent inventory grant.
/// </summary>
public static class CreativeBlockPickResolver
{
    public static CreativeBlockPickResult Resolve(
        ContentKey targetVoxelKey,
        FrozenContentRegistry? content,
        FrozenItemBlockCatalog? blockBindings,
        FrozenItemCatalog? items)
    {
        // Checks run cheapest-first and each failure returns exactly one typed reason; nothing
        // here throws.
        if (!targetVoxelKey.IsValid)
            return CreativeBlockPickResult.Failure(
                CreativeBlockPickResolution.InvalidVoxelKey);

        // Missing catalogs are reported as a result, not an exception.
        if (content is null || blockBindings is null || items is null)
            return CreativeBlockPickResult.Failure(
                CreativeBlockPickResolution.IncoherentCatalogs);

        if (!content.TryResolve(targetVoxelKey, out ContentHandle voxelHandle))
            return CreativeBlockPickResult.Failure(
                CreativeBlockPickResolution.UnknownVoxel);

        ContentDeclaration voxelDeclaration =
            content.GetDeclaration(voxelHandle);

        if (voxelDeclaration.Kind != ContentKind.Voxel)
            return CreativeBlockPickResult.Failure(
                CreativeBlockPickResolution.TargetIsNotVoxel);

        // Round trip: the declaration must carry the requested key and that key must resolve back
        // to the same handle, otherwise the registry disagrees with itself.
        if (voxelDeclaration.Key != targetVoxelKey ||
            !content.TryResolve(voxelDeclaration.Key, out ContentHandle recomputedVoxel) ||
            recomputedVoxel != voxelHandle)
            return CreativeBlockPickResult.Failure(
                CreativeBlockPickResolution.IncoherentCatalogs);

        if (!blockBindings.TryGetByVoxel(
                voxelHandle,
                out ItemBlockBinding binding))
            return CreativeBlockPickResult.Failure(
                CreativeBlockPickResolution.UnmappedVoxel);

        // The binding must be symmetric: voxel to item and item back to the same voxel, with the
        // same maximum stack both ways.
        if (binding.Voxel != voxelHandle ||
            !blockBindings.TryGetByItem(
                binding.Item,
                out ItemBlockBinding reverse) ||
            reverse.Item != binding.Item ||
            reverse.Voxel != voxelHandle ||
            reverse.MaximumStack != binding.MaximumStack)
            return CreativeBlockPickResult.Failure(
                CreativeBlockPickResolution.IncoherentCatalogs);

        // Registry ordinals are contiguous in ContentHandle, including across
        // kind spans. An ordinal outside the frozen registry cannot name an
        // active declaration, and the declaration kind alone proves that the
        // value belongs to the item timeline instead of an entity kind.
        if (!binding.Item.IsValid ||
            (ulong)binding.Item.Value > (ulong)content.Count)
            return CreativeBlockPickResult.Failure(
                CreativeBlockPickResolution.MappedItemInactiveOrMismatched);

        ContentDeclaration itemDeclaration =
            content.GetDeclaration(binding.Item);

        // Registry, binding table and item catalog must all agree: item kind, round-trip handle,
        // catalog entry for the same item and identical maximum stack.
        if (itemDeclaration.Kind != ContentKind.Item ||
            !content.TryResolve(
                itemDeclaration.Key,
                out ContentHandle recomputedItem) ||
            recomputedItem != binding.Item ||
            !items.TryGet(binding.Item, out ItemCatalogEntry entry) ||
            entry.Item != binding.Item ||
            entry.MaximumStack != binding.MaximumStack)
            return CreativeBlockPickResult.Failure(
                CreativeBlockPickResolution.MappedItemInactiveOrMismatched);

        // Returns the public content key, not the internal handle.
        return CreativeBlockPickResult.Success(itemDeclaration.Key);
    }
}
