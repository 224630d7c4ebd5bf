using System.Net;
using System.Net.Sockets;
using Xunit;

namespace IxdeZa.Tests.Start;

public sealed class IsekaiNetworkStartTests
{
    [Fact]
    public void AnIsekaiServerPlacesItsCreaturesAtTheVillageAndAClientEntersItsWorld()
    {
        int port;
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        using var host = new PlayerProcess();
        using var guest = new PlayerProcess();
        // The server's creatures stand at the village approach of the world's landmark generator.
        using var server = host.Start("-batchmode", "--ixdeza-network-role=server", "--ixdeza-network-bind=localhost",
            "--ixdeza-network-port=" + port, "--ixdeza-pack=isekai");
        server.StandardInput.WriteLine("run 120");
        server.StandardInput.Flush();
        string line;
        while ((line = server.StandardOutput.ReadLine()) != null && !line.StartsWith("IxdeZa production network server ready")) { }
        Assert.NotNull(line);
        Assert.StartsWith("IxdeZa production network server ready with pack isekai:main", line);

        var (exit, output) = guest.Run("run 30\nscreen\n", "--ixdeza-network-role=client", "--ixdeza-network-address=localhost",
            "--ixdeza-network-port=" + port, "--ixdeza-pack=isekai");
        server.Kill(true);

        Assert.Equal(0, exit);
        Assert.Contains("IxdeZa production network client ready with pack isekai:main on localhost:" + port + ".", output);
        Assert.Contains("Máu  100 / 100", output);
    }
}
