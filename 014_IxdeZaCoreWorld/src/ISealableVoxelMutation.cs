/*
 * Extends a prepared voxel mutation with a step that prepares its completion seal.
 */
namespace IxdeZa.Core.World
{
    public interface ISealableVoxelMutation : IPreparedVoxelMutation
    {
        IVoxelMutationCompletionSeal PrepareCompletion();
    }
}
