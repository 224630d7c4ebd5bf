using System.Diagnostics;
using static IxdeZa.Tests.Start.PlayerProcess;
using Xunit;

namespace IxdeZa.Tests.Start;

public sealed class LateJoinTests
{
    [Fact]
    public void AClientJoiningAfterABlockBrokeSeesTheHoleAndCanEditThere()
    {
        int port = FreePort();
        using var host = new PlayerProcess();
        using var first = new PlayerProcess();
        using var second = new PlayerProcess();
        using var server = host.StartServer(port, "built_in", 180);

        string[] client = Client(port, "built_in");
        using var one = first.Start(client);
        Process? two = null;
        try
        {
            // The first player breaks the block under its feet before the second connects.
            string before = Aim(one, "run 8\nlook 0 -900\nrun 1\naim\n");
            string broken = HitUntilChanged(one, before);
            Assert.NotEqual(before, broken);

            // The late player sees the hole at once, and its own hit there is accepted.
            two = second.Start(client);
            string seen = Aim(two, "run 8\nlook 0 -900\nrun 1\naim\n");
            Assert.Equal(broken, seen);
            Assert.NotEqual(seen, HitUntilChanged(two, seen));
        }
        finally
        {
            foreach (var process in new[] { one, two, server }) if (process != null && !process.HasExited) process.Kill(true);
            two?.Dispose();
        }
    }
}
