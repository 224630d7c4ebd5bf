/*
 * Plans wall placement and removal by delegating to the fence planner and repackaging its result
 * as a wall plan. A plan holds the voxel writes, the voxel values read while planning and the
 * chunk revisions those reads depended on, each exposed as a read-only list. Both planner methods
 * pass the fence planner's success flag and error through unchanged and set plan to null on
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Simulation;

/// <summary>
/// One voxel address and the value seen there when planning.
/// </summary>
public readonly struct VoxelWallReadDependency
{
    public VoxelWallReadDependency(VoxelAddress address, VoxelValue value)
    {
        Address = address;
        Value = value;
    }

    public VoxelAddress Address { get; }

    public VoxelValue Value { get; }
}

public sealed class VoxelWallMutationPlan
{
    private readonly ReadOnlyCollection<VoxelWrite> _writes;
    private readonly ReadOnlyCollection<VoxelWallReadDependency> _reads;
    private readonly ReadOnlyCollection<VoxelChunkRevisionDependency> _chunkRevisions;

    /// <summary>
    /// Array.AsReadOnly wraps the arrays rather than copying them, so later changes to a passed
    /// array would show through the plan's lists.
    /// </summary>
    internal VoxelWallMutationPlan(
        VoxelWrite[] writes, VoxelWallReadDependency[] reads,
        VoxelChunkRevisionDependency[] chunkRevisions)
    {
        _writes = Array.AsReadOnly(writes);
        _reads = Array.AsReadOnly(reads);
        _chunkRevisions = Array.AsReadOnly(chunkRevisions);
    }

    public IReadOnlyList<VoxelWrite> Writes => _writes;

    public IReadOnlyList<VoxelWallReadDependency> Reads => _reads;

    public IReadOnlyList<VoxelChunkRevisionDependency> ChunkRevisions => _chunkRevisions;
}

public static class VoxelWallMutationPlanner
{
    public static bool TryPlanPlacement(
        IVoxelBackend readView, ChunkRevisionStore revisions, VoxelGridLayout? layout,
        FrozenVoxelShapeGraph graph, VoxelAddress target, ContentHandle familyDefault,
        out VoxelWallMutationPlan? plan, out string error)
    {
        VoxelFenceMutationPlan? shared;
        bool result = VoxelFenceMutationPlanner.TryPlanWallPlacement(
            readView, revisions, layout, graph, target, familyDefault, out shared, out error);
        // shared is dereferenced only on success, so the null-forgiving operator relies on the
        // fence planner setting it whenever it returns true.
        plan = result ? Convert(shared!) : null;
        return result;
    }

    public static bool TryPlanRemoval(
        IVoxelBackend readView, ChunkRevisionStore revisions, VoxelGridLayout? layout,
        FrozenVoxelShapeGraph graph, VoxelAddress target,
        out VoxelWallMutationPlan? plan, out string error)
    {
        VoxelFenceMutationPlan? shared;
        bool result = VoxelFenceMutationPlanner.TryPlanWallRemoval(
            readView, revisions, layout, graph, target, out shared, out error);
        plan = result ? Convert(shared!) : null;
        return result;
    }

    private static VoxelWallMutationPlan Convert(VoxelFenceMutationPlan shared)
    {
        VoxelWallReadDependency[] reads =
            new VoxelWallReadDependency[shared.Reads.Count];
        // Copies each fence read dependency into the wall type field by field, keeping order and
        // count.
        for (int i = 0; i < shared.Reads.Count; i++)
        {
            VoxelFenceReadDependency item = shared.Reads[i];
            reads[i] = new VoxelWallReadDependency(item.Address, item.Value);
        }
        return new VoxelWallMutationPlan(
            AbilityRuntimeState.CopyToArray(shared.Writes), reads,
            AbilityRuntimeState.CopyToArray(shared.ChunkRevisions));
    }
}
