// Stand-in for Voxel Play's FluidTraversal: whether a path agent may enter fluid voxels.
namespace VoxelPlay {

    public enum FluidTraversal {
        Allowed = 0,
        SwimIfBuoyant = 1,
        Forbidden = 2,
        // Fluids are no concern of the path: they never refuse it, and the stand-in never swims.
        Ignore = 3
    }
}
