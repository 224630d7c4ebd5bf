using IxdeZa.Core.World;
using IxdeZa.Integrations.FishNet;
using Xunit;

namespace IxdeZa.Tests.IntegrationsFishNet;

public sealed class RawReceiverBudgetReleaseTests
{
    sealed class Budget : IVoxelAuthorityProofBudget
    {
        public long Reserved;
        public IDisposable ReserveAuthorityProof(long modeledBytes)
        {
            Reserved += modeledBytes;
            return new Release(this, modeledBytes);
        }
        sealed class Release(Budget owner, long bytes) : IDisposable
        {
            public void Dispose() => owner.Reserved -= bytes;
        }
    }

    [Fact]
    public void ADisposedReceiverReturnsItsWholeReservationToTheBudget()
    {
        var budget = new Budget();
        var receiver = BoundedRawVoxelReceiver.Reserve(budget, Guid.NewGuid(), 1, 1, 1);
        Assert.Equal(BoundedRawVoxelReceiver.QuoteOwnedBytes(1, 1, 1), budget.Reserved);

        // The receiver, its ingress and the ingress's replication session each hold a control
        // payment besides their arrays.
        receiver.Dispose();
        Assert.Equal(0, budget.Reserved);
    }
}
