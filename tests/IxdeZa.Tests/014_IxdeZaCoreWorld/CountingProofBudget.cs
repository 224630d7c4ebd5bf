using IxdeZa.Core.World;

namespace IxdeZa.Tests.World;

/// <summary>A proof budget that counts the bytes reserved and not yet released.</summary>
sealed class CountingProofBudget : IVoxelAuthorityProofBudget
{
    public long Reserved;
    public IDisposable ReserveAuthorityProof(long modeledBytes)
    {
        Reserved += modeledBytes;
        return new Release(this, modeledBytes);
    }
    sealed class Release(CountingProofBudget owner, long bytes) : IDisposable
    {
        public void Dispose() => owner.Reserved -= bytes;
    }
}
