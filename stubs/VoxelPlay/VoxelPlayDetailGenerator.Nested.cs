// Stand-in for Voxel Play's VoxelPlayDetailGenerator: whether a generator may run again while it is already running.
namespace VoxelPlay {

    public abstract partial class VoxelPlayDetailGenerator {
        public bool allowNestedExecutions;
    }
}
