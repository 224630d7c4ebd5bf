/*
 * Both clients join a built_in server, spawn at the same place and aim at the block beneath them.
 * The first client hits the block until its aim result changes. The second client only polls until
 * its own aim result changes, and the two new results must be equal.
 */
using System.Diagnostics;
using static IxdeZa.Tests.Start.PlayerProcess;
using Xunit;

namespace IxdeZa.Tests.Start;

public sealed class NetworkVoxelTests
{
    [Fact]
    public void ABlockBrokenByOneClientIsGoneForTheOther()
    {
        int port = FreePort();
        using var host = new PlayerProcess();
        using var first = new PlayerProcess();
        using var second = new PlayerProcess();
        using var server = host.StartServer(port, "built_in", 180);

        string[] client = Client(port, "built_in");
        using var one = first.Start(client);
        using var two = second.Start(client);
        try
        {
            // Both players spawn at the same place and look down at the block under their feet.
            Send(one, "run 8\nlook 0 -400\nrun 1\naim\n");
            Send(two, "run 8\nlook 0 -400\nrun 1\naim\n");
            // Both clients must report the same target, and that target must be a real hit rather
            // than "aim none".
            string seenByOne = Aim(one), seenByTwo = Aim(two);
            Assert.StartsWith("aim ", seenByOne);
            Assert.NotEqual("aim none", seenByOne);
            Assert.Equal(seenByOne, seenByTwo);

            // The first player hits until the block breaks; the second then sees through the same hole.
            string afterOne = seenByOne;
            // At most 20 hits, half a second apart. The loop stops as soon as the aim text
            // differs; a block that never breaks leaves afterOne unchanged and fails below.
            for (int i = 0; i < 20 && afterOne == seenByOne; i++)
            {
                Send(one, "mouse left\nrun 0.5\naim\n");
                afterOne = Aim(one);
            }
            string afterTwo = seenByTwo;
            // The second client sends no input of its own, so any change it sees reached it
            // through the server.
            for (int i = 0; i < 20 && afterTwo == seenByTwo; i++)
            {
                Send(two, "run 0.5\naim\n");
                afterTwo = Aim(two);
            }

            Assert.NotEqual(seenByOne, afterOne);
            Assert.Equal(afterOne, afterTwo);
        }
        finally
        {
            foreach (var process in new[] { one, two, server }) if (!process.HasExited) process.Kill(true);
        }
    }
}
