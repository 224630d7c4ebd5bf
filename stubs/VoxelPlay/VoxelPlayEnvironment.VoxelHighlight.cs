// Stand-in for Voxel Play's VoxelPlayEnvironment: showing or hiding the highlight of the voxel the player points at
// (nothing is drawn; the state is kept).
namespace VoxelPlay {

    public partial class VoxelPlayEnvironment {
        public bool voxelHighlightVisible { get; private set; }

        public void VoxelHighlight(bool visible) {
            voxelHighlightVisible = visible;
        }
    }
}
