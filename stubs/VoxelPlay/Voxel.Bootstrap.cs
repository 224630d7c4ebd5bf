// Stand-in for Voxel Play's Voxel: the hole voxel (the engine's own kind 1, a cell generation leaves
// open) and whether a voxel carries a colour other than white.
namespace VoxelPlay {

    public partial struct Voxel {

        public static readonly Voxel Hole = new Voxel { typeIndex = 1 };

        public bool isColored => red != 255 || green != 255 || blue != 255;
    }
}
