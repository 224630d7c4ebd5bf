using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.World;
using Xunit;

namespace IxdeZa.Tests.Network;

public class SnapshotDirectoryBudgetReleaseTests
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

    static Hash256 Hash(string value) => Hash256.Compute(Encoding.UTF8.GetBytes(value));

    [Fact]
    public void ADisposedDirectoryReturnsItsControlPaymentToTheBudget()
    {
        var budget = new Budget();
        var compatibility = new SessionCompatibility(
            new NetworkProtocolVersion(1, 0), ContentKey.Parse("ixdeza:foundation"), SemanticVersion.Parse("1.0.0"),
            Hash("packs"), Hash("mapping"), Hash("content"));
        var directory = ChunkSnapshotCache.ReserveDirectory(compatibility, budget, 1, 4096);
        directory.Initialize();
        Assert.Equal(ChunkSnapshotCache.QuoteDirectoryOwnedBytes(1), budget.Reserved);

        directory.Dispose();
        Assert.Equal(0, budget.Reserved);
    }
}
