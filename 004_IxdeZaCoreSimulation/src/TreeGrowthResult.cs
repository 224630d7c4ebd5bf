/*
 * Pairs a sapling's resulting state with the voxel writes that grow its tree.
 */
using IxdeZa.Core.World;

namespace IxdeZa.Core.Simulation;

public readonly partial struct TreeGrowthResult
{
    public TreeGrowthResult(SaplingState sapling, IReadOnlyList<VoxelWrite> treeWrites)
    {
        Sapling = sapling;
        TreeWrites = treeWrites;
    }
}
