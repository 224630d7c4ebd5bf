using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace IxdeZa.Tests.Start;

public sealed class NetworkInventoryTests
{
    static readonly Regex FilledFirstSlot = new(@"^\[1 \S", RegexOptions.Multiline);

    [Fact]
    public void AClientPicksUpTheBlockItBrokeAndPlacesItBackForTheOther()
    {
        int port;
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        using var host = new PlayerProcess();
        using var first = new PlayerProcess();
        using var second = new PlayerProcess();
        using var server = host.Start("-batchmode", "--ixdeza-network-role=server", "--ixdeza-network-bind=localhost",
            "--ixdeza-network-port=" + port, "--ixdeza-pack=built_in");
        server.StandardInput.WriteLine("run 180");
        server.StandardInput.Flush();
        string line;
        while ((line = server.StandardOutput.ReadLine()) != null && !line.StartsWith("IxdeZa production network server ready")) { }
        Assert.NotNull(line);

        string[] client = { "--ixdeza-network-role=client", "--ixdeza-network-address=localhost", "--ixdeza-network-port=" + port, "--ixdeza-pack=built_in" };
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

    static Process Send(Process process, string input)
    {
        process.StandardInput.Write(input);
        process.StandardInput.Flush();
        return process;
    }

    static string Aim(Process process)
    {
        string line;
        while ((line = process.StandardOutput.ReadLine()) != null && !line.StartsWith("aim ")) { }
        return line ?? "";
    }
}
