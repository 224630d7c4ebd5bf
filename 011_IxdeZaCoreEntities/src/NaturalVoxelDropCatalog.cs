/*
 * Defines two per-voxel lookup tables, each filled by a builder and then frozen: the item and
 * quantity a voxel naturally drops, and the tools that may harvest a voxel. Each builder allows
 * one definition per voxel handle through Declare. BuildAndFreeze checks the kind of every
 * referenced handle against a FrozenContentRegistry, then copies its map into a frozen catalog
 * that offers only TryGet by voxel and Count. A harvest requirement lists its required tool first,
 * followed by distinct alternatives.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Entities;

/// <summary>Definition-only natural drop for a mutated voxel.</summary>
public readonly struct NaturalVoxelDropDefinition
{
    /// <summary>
    /// Both handles must be valid and the quantity must be at least 1, so a quantity of 0 throws.
    /// </summary>
    public NaturalVoxelDropDefinition(ContentHandle voxel, ContentHandle item, ushort quantity)
    {
        if (!voxel.IsValid) throw new ArgumentException("Voxel handle must be valid.", nameof(voxel));
        if (!item.IsValid) throw new ArgumentException("Item handle must be valid.", nameof(item));
        if (quantity == 0) throw new ArgumentOutOfRangeException(nameof(quantity));
        Voxel = voxel;
        Item = item;
        Quantity = quantity;
    }

    public ContentHandle Voxel { get; }
    public ContentHandle Item { get; }
    public ushort Quantity { get; }
}

public sealed class FrozenNaturalVoxelDropCatalog
{
    private readonly Dictionary<ContentHandle, NaturalVoxelDropDefinition> _byVoxel;
    /// <summary>
    /// Copies the builder's map, so the frozen catalog owns its own dictionary.
    /// </summary>
    internal FrozenNaturalVoxelDropCatalog(Dictionary<ContentHandle, NaturalVoxelDropDefinition> byVoxel)
    { _byVoxel = new Dictionary<ContentHandle, NaturalVoxelDropDefinition>(byVoxel); }
    public int Count => _byVoxel.Count;
    public bool TryGet(ContentHandle voxel, out NaturalVoxelDropDefinition drop) =>
        _byVoxel.TryGetValue(voxel, out drop);
}

public sealed class NaturalVoxelDropCatalogBuilder
{
    private readonly Dictionary<ContentHandle, NaturalVoxelDropDefinition> _byVoxel = new();
    public bool IsFrozen { get; private set; }

    public void Declare(NaturalVoxelDropDefinition drop)
    {
        if (IsFrozen) throw new InvalidOperationException("Natural voxel drop catalog is frozen.");
        // Only the voxel side must be unique, so different voxels may drop the same item.
        if (_byVoxel.ContainsKey(drop.Voxel))
            throw new InvalidOperationException($"Voxel handle {drop.Voxel} already has a natural drop.");
        _byVoxel.Add(drop.Voxel, drop);
    }

    public FrozenNaturalVoxelDropCatalog BuildAndFreeze(FrozenContentRegistry content)
    {
        if (content is null) throw new ArgumentNullException(nameof(content));
        if (IsFrozen) throw new InvalidOperationException("Natural voxel drop catalog is already frozen.");
        // Any wrong kind throws before IsFrozen is set, which leaves the builder open for changes
        // and another attempt.
        foreach (var drop in _byVoxel.Values)
        {
            if (content.GetDeclaration(drop.Voxel).Kind != ContentKind.Voxel)
                throw new InvalidOperationException($"Handle {drop.Voxel} is not voxel content.");
            if (content.GetDeclaration(drop.Item).Kind != ContentKind.Item)
                throw new InvalidOperationException($"Handle {drop.Item} is not item content.");
        }
        IsFrozen = true;
        return new FrozenNaturalVoxelDropCatalog(_byVoxel);
    }
}

/// <summary>Definition-only item requirement for breaking naturally supported voxel content.</summary>
public readonly struct VoxelHarvestRequirementDefinition
{
    public VoxelHarvestRequirementDefinition(
        ContentHandle voxel,
        ContentHandle requiredTool,
        params ContentHandle[] alternativeTools)
    {
        if (!voxel.IsValid) throw new ArgumentException("Voxel handle must be valid.", nameof(voxel));
        if (!requiredTool.IsValid) throw new ArgumentException("Required tool handle must be valid.", nameof(requiredTool));
        Voxel = voxel;
        RequiredTool = requiredTool;
        // The required tool is added first, so for any constructed instance AcceptedTools[0] is
        // RequiredTool. A null params array counts as no alternatives. Each alternative must be
        // valid and not already in the list: with required A and alternatives (B, A), the second A
        // throws.
        var tools = new List<ContentHandle> { requiredTool };
        foreach (var alternative in alternativeTools ?? Array.Empty<ContentHandle>())
        {
            if (!alternative.IsValid || tools.Contains(alternative))
                throw new ArgumentException("Harvest tools must be valid and distinct.", nameof(alternativeTools));
            tools.Add(alternative);
        }
        // AsReadOnly wraps the local list, which nothing else holds, so the tools cannot change
        // after construction.
        AcceptedTools = tools.AsReadOnly();
    }

    public ContentHandle Voxel { get; }
    public ContentHandle RequiredTool { get; }
    public IReadOnlyList<ContentHandle> AcceptedTools { get; }

    public bool Accepts(ContentHandle item)
    {
        // A default-valued struct never ran the constructor and has a null list, so it accepts no
        // item. Otherwise a linear scan compares each accepted tool with item.
        if (AcceptedTools is null) return false;
        for (int index = 0; index < AcceptedTools.Count; index++)
            if (AcceptedTools[index] == item) return true;
        return false;
    }
}

public sealed class FrozenVoxelHarvestRequirementCatalog
{
    private readonly Dictionary<ContentHandle, VoxelHarvestRequirementDefinition> _byVoxel;
    internal FrozenVoxelHarvestRequirementCatalog(Dictionary<ContentHandle, VoxelHarvestRequirementDefinition> byVoxel)
    { _byVoxel = new Dictionary<ContentHandle, VoxelHarvestRequirementDefinition>(byVoxel); }
    public int Count => _byVoxel.Count;
    public bool TryGet(ContentHandle voxel, out VoxelHarvestRequirementDefinition requirement) =>
        _byVoxel.TryGetValue(voxel, out requirement);
}

public sealed class VoxelHarvestRequirementCatalogBuilder
{
    private readonly Dictionary<ContentHandle, VoxelHarvestRequirementDefinition> _byVoxel = new();
    public bool IsFrozen { get; private set; }

    public void Declare(VoxelHarvestRequirementDefinition requirement)
    {
        if (IsFrozen) throw new InvalidOperationException("Voxel harvest requirement catalog is frozen.");
        // Only one requirement is allowed per voxel; a second Declare for the same voxel throws
        // and the first one stays.
        if (_byVoxel.ContainsKey(requirement.Voxel))
            throw new InvalidOperationException($"Voxel handle {requirement.Voxel} already has a harvest requirement.");
        _byVoxel.Add(requirement.Voxel, requirement);
    }

    public FrozenVoxelHarvestRequirementCatalog BuildAndFreeze(FrozenContentRegistry content)
    {
        if (content is null) throw new ArgumentNullException(nameof(content));
        if (IsFrozen) throw new InvalidOperationException("Voxel harvest requirement catalog is already frozen.");
        foreach (var requirement in _byVoxel.Values)
        {
            if (content.GetDeclaration(requirement.Voxel).Kind != ContentKind.Voxel)
                throw new InvalidOperationException($"Handle {requirement.Voxel} is not voxel content.");
            // A default-valued requirement has no tool list, so it is rejected here instead of
            // being frozen.
            if (requirement.AcceptedTools is null)
                throw new InvalidOperationException("Harvest tools are missing.");
            // Every accepted tool, including the required one, must be item content.
            foreach (var tool in requirement.AcceptedTools)
                if (content.GetDeclaration(tool).Kind != ContentKind.Item)
                    throw new InvalidOperationException($"Handle {tool} is not item content.");
        }
        // Reached only when all requirements pass, so a failed check leaves the builder open.
        IsFrozen = true;
        return new FrozenVoxelHarvestRequirementCatalog(_byVoxel);
    }
}
