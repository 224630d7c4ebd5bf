// Stand-in for Voxel Play's VoxelProperty: one named value stored on a voxel (a number or text).
namespace VoxelPlay {

    public partial struct VoxelProperty {
        public float floatValue;
        public string stringValue;
    }
}
