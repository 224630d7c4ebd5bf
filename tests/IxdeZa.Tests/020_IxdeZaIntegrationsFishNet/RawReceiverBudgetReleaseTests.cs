using IxdeZa.Integrations.FishNet;
using IxdeZa.Tests.World;
using Xunit;

namespace IxdeZa.Tests.IntegrationsFishNet;

public sealed class RawReceiverBudgetReleaseTests
{
    [Fact]
    public void ADisposedReceiverReturnsItsWholeReservationToTheBudget()
    {
        var budget = new CountingProofBudget();
        var receiver = BoundedRawVoxelReceiver.Reserve(budget, Guid.NewGuid(), 1, 1, 1);
        Assert.Equal(BoundedRawVoxelReceiver.QuoteOwnedBytes(1, 1, 1), budget.Reserved);

        // The receiver, its ingress and the ingress's replication session each hold a control
        // payment besides their arrays.
        receiver.Dispose();
        Assert.Equal(0, budget.Reserved);
    }
}
