// Stand-in for Voxel Play's VoxelPlayGreedyMesherLitAO: 96 slices (6 face directions x 16 depths) of quads lit per corner.
namespace VoxelPlay {

    public partial class VoxelPlayGreedyMesherLitAO {
        VoxelPlayGreedySliceLitAO[] slicesFull;

        public VoxelPlayGreedyMesherLitAO() {
            slicesFull = new VoxelPlayGreedySliceLitAO[96];
            for (int i = 0; i < slicesFull.Length; i++) slicesFull[i] = new VoxelPlayGreedySliceLitAO();
        }

        public void Clear() {
            for (int i = 0; i < slicesFull.Length; i++) slicesFull[i].Clear();
        }
    }
}
