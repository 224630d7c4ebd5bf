using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;
using static IxdeZa.Tests.Start.PlayerProcess;

namespace IxdeZa.Tests.Start;

public sealed class NetworkInventoryTests
{
    static readonly Regex FilledFirstSlot = new(@"^\[1 \S", RegexOptions.Multiline);

    [Fact]
    public void AClientPicksUpTheBlockItBrokeAndPlacesItBackForTheOther()
    {
        int port = FreePort();
        using var host = new PlayerProcess();
        using var first = new PlayerProcess();
        using var second = new PlayerProcess();
        using var server = host.StartServer(port, "built_in", 180);

        string[] client = Client(port, "built_in");
        using var one = first.Start(client);
        // The second player watches only: it leaves the drop to the first one.
        using var two = second.Start([.. client, "--ixdeza-network-auto-pickup=false"]);
        try
        {
            // Both players spawn at the same place and look straight down at the block underfoot.
            Send(one, "run 8\nlook 0 -2000\nrun 1\naim\n");
            Send(two, "run 8\nlook 0 -2000\nrun 1\naim\n");
            string block = Aim(one);
            Assert.Matches(@"^aim -?\d+ -?\d+ -?\d+ \S", block);
            Assert.Equal(block, Aim(two));

            // The first player mines it; its drop lands at its feet and comes into its hotbar.
            string hotbar = "";
            for (int i = 0; i < 20 && !FilledFirstSlot.IsMatch(hotbar); i++)
                hotbar = PlayerProcess.Screen(one, "mouse left\nrun 0.5\n");
            Assert.Matches(FilledFirstSlot, hotbar);
            string place = Position(block), seen = block;
            for (int i = 0; i < 20 && Position(seen) == place; i++) seen = Aim(Send(two, "run 0.5\naim\n"));
            Assert.NotEqual(place, Position(seen));

            // It jumps and places the block back from the hotbar; the second player sees it there again.
            for (int i = 0; i < 5 && FilledFirstSlot.IsMatch(hotbar); i++)
                hotbar = PlayerProcess.Screen(one, "key Space\nrun 0.33\nmouse right\nrun 1\n");
            Assert.DoesNotMatch(FilledFirstSlot, hotbar);
            for (int i = 0; i < 20 && Position(seen) != place; i++) seen = Aim(Send(two, "run 0.5\naim\n"));
            Assert.Equal(place, Position(seen));
        }
        finally
        {
            foreach (var process in new[] { one, two, server }) if (!process.HasExited) process.Kill(true);
        }
    }

    static string Position(string aim) => string.Join(' ', aim.Split(' ').Take(4));
}
