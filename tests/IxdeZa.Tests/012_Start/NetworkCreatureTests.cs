using System.Diagnostics;
using Xunit;

namespace IxdeZa.Tests.Start;

public sealed class NetworkCreatureTests
{
    const string Weaken = "Làm suy yếu", Bond = "Kết giao";

    [Fact]
    public void ACreatureWeakenedByOneClientChangesForTheOtherAndOnlyItsOwnerPaysTheMana()
    {
        int port = PlayerProcess.FreePort();
        using var host = new PlayerProcess();
        using var first = new PlayerProcess();
        using var second = new PlayerProcess();
        using var server = host.StartServer(port, "isekai", 240);

        string[] client = PlayerProcess.Client(port, "isekai");
        using var one = first.Start(client);
        using var two = second.Start(client);
        try
        {
            // Both players spawn at the village approach; the road mimic stands 3 m behind them, a
            // little to the side: they turn to it and lower their view until the HUD offers to weaken it.
            Assert.Contains(Weaken, FaceTheMimic(one));
            Assert.Contains(Weaken, FaceTheMimic(two));

            // The first player weakens it three times (Q): the server purifies it and takes the mana.
            string seenByOne = PlayerProcess.Screen(one, "key Q\nrun 1\nkey Q\nrun 1\nkey Q\nrun 1\n");
            for (int i = 0; i < 10 && !seenByOne.Contains(Bond); i++) seenByOne = PlayerProcess.Screen(one, "run 1\n");
            Assert.Contains(Bond, seenByOne);
            Assert.Contains("Pháp lực  70 / 100", seenByOne);

            // The second player sees the same creature change, and keeps its own mana.
            string seenByTwo = PlayerProcess.Screen(two, "run 1\n");
            for (int i = 0; i < 10 && !seenByTwo.Contains(Bond); i++) seenByTwo = PlayerProcess.Screen(two, "run 1\n");
            Assert.Contains(Bond, seenByTwo);
            Assert.Contains("Pháp lực  100 / 100", seenByTwo);
        }
        finally
        {
            foreach (var process in new[] { one, two, server }) if (!process.HasExited) process.Kill(true);
        }
    }

    static string FaceTheMimic(Process process)
    {
        string shown = PlayerProcess.Screen(process, "run 10\nlook 1574 -150\nrun 0.5\n");
        for (int i = 0; i < 12 && !shown.Contains(Weaken); i++) shown = PlayerProcess.Screen(process, "look 0 -25\nrun 0.3\n");
        // A little further down the crosshair rests on the creature's body, not on its edge.
        return shown.Contains(Weaken) ? PlayerProcess.Screen(process, "look 0 -100\nrun 0.3\n") : shown;
    }
}
