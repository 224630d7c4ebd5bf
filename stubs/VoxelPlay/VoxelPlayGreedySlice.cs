// Stand-in for Voxel Play's VoxelPlayGreedySlice: the Quad rectangles of one 16x16 slice of a chunk face direction.
namespace VoxelPlay {

    public partial class VoxelPlayGreedySlice {
        public Quad[] qq = new Quad[256];
        public int qqCount;

        public void Clear() {
            for (int i = 0; i < qqCount; i++) qq[i] = default(Quad);
            qqCount = 0;
        }
    }
}
