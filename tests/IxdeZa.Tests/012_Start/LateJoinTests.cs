using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace IxdeZa.Tests.Start;

public sealed class LateJoinTests
{
    [Fact]
    public void AClientJoiningAfterABlockBrokeSeesTheHoleAndCanEditThere()
    {
        int port;
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        using var host = new PlayerProcess();
        using var first = new PlayerProcess();
        using var second = new PlayerProcess();
        using var server = host.Start("-batchmode", "--ixdeza-network-role=server", "--ixdeza-network-bind=localhost",
            "--ixdeza-network-port=" + port, "--ixdeza-pack=built_in");
        Send(server, "run 180\n");
        string line;
        while ((line = server.StandardOutput.ReadLine()) != null && !line.StartsWith("IxdeZa production network server ready")) { }
        Assert.NotNull(line);

        string[] client = { "--ixdeza-network-role=client", "--ixdeza-network-address=localhost", "--ixdeza-network-port=" + port, "--ixdeza-pack=built_in" };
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

    static void Send(Process process, string input)
    {
        process.StandardInput.Write(input);
        process.StandardInput.Flush();
    }

    static string Aim(Process process, string input)
    {
        Send(process, input);
        string line;
        while ((line = process.StandardOutput.ReadLine()) != null && !line.StartsWith("aim ")) { }
        return line ?? "";
    }

    /// <summary>Hits until the aimed cell changes from <paramref name="aimed"/> (at most 20 times).</summary>
    static string HitUntilChanged(Process process, string aimed)
    {
        string now = aimed;
        for (int i = 0; i < 20 && now == aimed; i++) now = Aim(process, "mouse left\nrun 0.5\naim\n");
        return now;
    }
}
