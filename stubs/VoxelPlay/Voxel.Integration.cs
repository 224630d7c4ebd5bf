// Stand-in for Voxel Play's Voxel: setting the packed flags byte (water level and rotation) at once.
namespace VoxelPlay {

    public partial struct Voxel {

        public void SetFlags(byte value) {
            flags = value;
        }
    }
}
