// Stand-in for Voxel Play's VoxelPlayGreedyMesherLit: 96 slices (6 face directions x 16 depths) of lit quads.
namespace VoxelPlay {

    public partial class VoxelPlayGreedyMesherLit {
        VoxelPlayGreedySliceLit[] slicesFull;

        public VoxelPlayGreedyMesherLit() {
            slicesFull = new VoxelPlayGreedySliceLit[96];
            for (int i = 0; i < slicesFull.Length; i++) slicesFull[i] = new VoxelPlayGreedySliceLit();
        }

        public void Clear() {
            for (int i = 0; i < slicesFull.Length; i++) slicesFull[i].Clear();
        }
    }
}
