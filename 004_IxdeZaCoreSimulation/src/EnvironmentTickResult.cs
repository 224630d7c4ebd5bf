/*
 * Holds the voxel writes, advanced crop states and matured-tree results from one environment tick.
 * HasChanges reports whether any of the three lists has entries.
 */
using System.Collections.Generic;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Simulation
{
    public readonly struct EnvironmentTickResult
    {
        public EnvironmentTickResult(IReadOnlyList<VoxelWrite> voxelWrites, IReadOnlyList<CropState> advancedCrops, IReadOnlyList<TreeGrowthResult> maturedTrees)
        {
            VoxelWrites = voxelWrites;
            AdvancedCrops = advancedCrops;
            MaturedTrees = maturedTrees;
        }

        public IReadOnlyList<VoxelWrite> VoxelWrites { get; }
        public IReadOnlyList<CropState> AdvancedCrops { get; }
        public IReadOnlyList<TreeGrowthResult> MaturedTrees { get; }
        /// <summary>
        /// All three lists are dereferenced here, so none may be null.
        /// </summary>
        public bool HasChanges => VoxelWrites.Count > 0 || AdvancedCrops.Count > 0 || MaturedTrees.Count > 0;
    }
}
