// Stand-in for Voxel Play's VoxelPlayGreedySliceLit: the QuadFull rectangles of one 16x16 slice of a chunk face direction.
namespace VoxelPlay {

    public partial class VoxelPlayGreedySliceLit {
        public QuadFull[] qq = new QuadFull[256];
        public int qqCount;

        public void Clear() {
            for (int i = 0; i < qqCount; i++) qq[i] = default(QuadFull);
            qqCount = 0;
        }
    }
}
