// Stand-in for Voxel Play's VoxelPlayFirstPersonController: the buffer of the cells a placement in the
// air casts through (128 of them), which the integration clears when the world is torn down.
namespace VoxelPlay {

    public partial class VoxelPlayFirstPersonController {

        VoxelIndex[] placeOnAirCells = new VoxelIndex[128];
    }
}
