// Stand-in for Voxel Play's VoxelPathOptions: the agent a path is searched for.
namespace VoxelPlay {

    public partial struct VoxelPathOptions {
        /// <summary>Agent height in voxels (0 means 2).</summary>
        public int agentHeight;
        /// <summary>Agent width in voxels (0 means 1).</summary>
        public int agentWidth;
        /// <summary>Fail instead of returning a path to the nearest reachable cell.</summary>
        public bool noPartialPaths;
        public FluidTraversal fluidTraversal;
        /// <summary>Highest step the agent climbs, in voxels (0 means 1).</summary>
        public int maxStepHeight;
        /// <summary>Deepest step down the agent takes, in voxels (0 means maxStepHeight).</summary>
        public int maxDropHeight;
        /// <summary>Most cells the search looks at (0 means 20000).</summary>
        public int maxSearchNodes;
    }
}
