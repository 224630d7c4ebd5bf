// Stand-in for Voxel Play's VoxelPlayGreedySliceLitAO: the QuadFullAO rectangles of one 16x16 slice of a chunk face direction.
namespace VoxelPlay {

    public partial class VoxelPlayGreedySliceLitAO {
        public QuadFullAO[] qq = new QuadFullAO[256];
        public int qqCount;

        public void Clear() {
            for (int i = 0; i < qqCount; i++) qq[i] = default(QuadFullAO);
            qqCount = 0;
        }
    }
}
