// Stand-in for Voxel Play's VoxelPlayGreedyMesher: 96 slices (6 face directions x 16 depths) of plain quads,
// used for the collider and navigation meshes.
namespace VoxelPlay {

    public partial class VoxelPlayGreedyMesher {
        VoxelPlayGreedySlice[] slices;

        public VoxelPlayGreedyMesher() {
            slices = new VoxelPlayGreedySlice[96];
            for (int i = 0; i < slices.Length; i++) slices[i] = new VoxelPlayGreedySlice();
        }

        public void Clear() {
            for (int i = 0; i < slices.Length; i++) slices[i].Clear();
        }
    }
}
