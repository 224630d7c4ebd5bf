// Stand-in for Voxel Play's ColumnInterval: one vertical run of a far column with the voxel types
// of its top, sides and bottom.
namespace VoxelPlay {

    public partial struct ColumnInterval {
        public double yTop, yBottom;
        public ushort topTypeIndex, sideTypeIndex, bottomTypeIndex;
    }
}
