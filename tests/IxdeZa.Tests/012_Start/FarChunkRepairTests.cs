using System.Diagnostics;
using static IxdeZa.Tests.Start.PlayerProcess;
using Xunit;

namespace IxdeZa.Tests.Start;

/// <summary>
/// A chunk edited beyond the chunks a late joiner pulls as it enters: the next edit there reaches the
/// joiner as a delta past its revision, and it repairs the chunk from the server's snapshot.
/// </summary>
public sealed class FarChunkRepairTests
{
    const string WalkAndLookDown = "run 8\nhold W 700\nrun 1\nlook 0 -2000\nrun 1\naim\n";

    [Fact]
    public void ALateJoinerCatchesUpOnAFarChunkWhenTheNextEditThereReachesIt()
    {
        int port = FreePort();
        using var host = new PlayerProcess();
        using var first = new PlayerProcess();
        using var second = new PlayerProcess();
        using var server = host.StartServer(port, "built_in", 240);

        string[] client = Client(port, "built_in");
        using var one = first.Start(client);
        Process? two = null;
        try
        {
            // The first player walks some chunks away from the spawn and digs before the second joins.
            string ground = Aim(one, WalkAndLookDown);
            string dug = HitUntilChanged(one, ground);
            Assert.NotEqual(ground, dug);

            // The second player walks to the same place; the first digs once more there.
            two = second.Start(client);
            Aim(two, WalkAndLookDown);
            string deeper = HitUntilChanged(one, dug);
            Assert.NotEqual(dug, deeper);

            string seen = "";
            for (int i = 0; i < 20 && seen != deeper; i++) seen = Aim(two, "run 0.5\naim\n");
            Assert.Equal(deeper, seen);
        }
        finally
        {
            foreach (var process in new[] { one, two, server }) if (process != null && !process.HasExited) process.Kill(true);
            two?.Dispose();
        }
    }
}
