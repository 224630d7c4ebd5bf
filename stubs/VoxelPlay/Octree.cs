// Stand-in for Voxel Play's Octree: the spatial index of the world's chunks (the stand-in world keeps its chunks in a dictionary).
namespace VoxelPlay {

    public partial class Octree {
    }
}
