/*
 * Contract for an object that takes a voxel authority recovery witness.
 */
namespace IxdeZa.Core.World
{
    public interface IVoxelAuthorityWitnessReceiver
    {
        void BindAuthorityWitness(VoxelAuthorityRecoveryWitness witness);
    }
}
