/*
 * Checks the budget accounting of a chunk snapshot directory. Once initialized, the directory
 * reserved against a CountingProofBudget holds exactly QuoteDirectoryOwnedBytes(1), and Dispose
 * returns all of it.
 */
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Tests.World;
using Xunit;

namespace IxdeZa.Tests.Network;

public class SnapshotDirectoryBudgetReleaseTests
{
    static Hash256 Hash(string value) => Hash256.Compute(Encoding.UTF8.GetBytes(value));

    [Fact]
    public void ADisposedDirectoryReturnsItsControlPaymentToTheBudget()
    {
        var budget = new CountingProofBudget();
        var compatibility = new SessionCompatibility(
            new NetworkProtocolVersion(1, 0), ContentKey.Parse("ixdeza:foundation"), SemanticVersion.Parse("1.0.0"),
            Hash("packs"), Hash("mapping"), Hash("content"));
        var directory = ChunkSnapshotCache.ReserveDirectory(compatibility, budget, 1, 4096);
        directory.Initialize();
        Assert.Equal(ChunkSnapshotCache.QuoteDirectoryOwnedBytes(1), budget.Reserved);

        directory.Dispose();
        // Nothing stays reserved after Dispose, so the quoted amount is the whole charge.
        Assert.Equal(0, budget.Reserved);
    }
}
