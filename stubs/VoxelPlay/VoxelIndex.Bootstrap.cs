// Stand-in for Voxel Play's VoxelIndex: the definition of the voxel it names.
namespace VoxelPlay {

    public partial struct VoxelIndex {
        public VoxelDefinition type => VoxelPlayEnvironment.GetVoxelDefinitionAt(typeIndex);
    }
}
