// Stand-in for Voxel Play's TreeBeforeCreateEvent delegate: raised before a tree model is placed; false vetoes it.
namespace VoxelPlay {
    public delegate bool TreeBeforeCreateEvent(Vector3d position, ModelDefinition tree);
}
