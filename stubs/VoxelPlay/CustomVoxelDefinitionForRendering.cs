// Stand-in for Voxel Play's rendering-provider delegate on a VoxelDefinition: gives the definition
// a custom voxel is drawn with at one cell.
namespace VoxelPlay {
    public delegate VoxelDefinition CustomVoxelDefinitionForRendering(VoxelChunk chunk, int voxelIndex);
}
