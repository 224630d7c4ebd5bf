using System.Net;
using System.Net.Sockets;
using Xunit;

namespace IxdeZa.Tests.Start;

public sealed class NetworkStartTests
{
    // The survival pack has a combat profile: the server registers the player's combat actor, whose
    // health the HUD shows.
    [Theory]
    [InlineData("built_in", "built_in:base", "Túi đồ và chế tạo: E")]
    [InlineData("survival", "ixdeza:survival", "Máu  100 / 100")]
    public void ADedicatedServerWaitsAndAClientPassesTheHandshakeIntoTheWorld(string pack, string packId, string hud)
    {
        int port;
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        using var host = new PlayerProcess();
        using var guest = new PlayerProcess();
        using var server = host.Start("-batchmode", "--ixdeza-network-role=server", "--ixdeza-network-bind=localhost",
            "--ixdeza-network-port=" + port, "--ixdeza-pack=" + pack);
        server.StandardInput.WriteLine("run 120");
        server.StandardInput.Flush();
        string line;
        while ((line = server.StandardOutput.ReadLine()) != null && !line.StartsWith("IxdeZa production network server ready")) { }
        Assert.NotNull(line);

        // The client's HUD is built when the server accepts its session.
        var (exit, output) = guest.Run("run 30\nscreen\n", "--ixdeza-network-role=client", "--ixdeza-network-address=localhost",
            "--ixdeza-network-port=" + port, "--ixdeza-pack=" + pack);
        server.Kill(true);

        Assert.Equal(0, exit);
        Assert.Contains("IxdeZa production network client ready with pack " + packId + " on localhost:" + port + ".", output);
        Assert.Contains(hud, output);
    }
}
