/*
 * Starts a server on the built_in pack and a client on the isekai pack against one loopback port.
 * The client must show the server's refusal, naming both pack keys, and must not go on past it.
 */
using System.Net;
using System.Net.Sockets;
using IxdeZa.Tests.Start;
using Xunit;

namespace IxdeZa.Tests.Netjoin;

public sealed class NetworkRefusalTests
{
    [Fact]
    public void AClientOfAnotherContentVersionIsRefusedWithItsReason()
    {
        int port;
        // Binding to port 0 lets the system pick a free port, which is read back here. The socket
        // closes at the end of this statement so the server can bind the same number.
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        using var host = new PlayerProcess();
        using var guest = new PlayerProcess();
        using var server = host.Start("-batchmode", "--ixdeza-network-role=server", "--ixdeza-network-bind=localhost",
            "--ixdeza-network-port=" + port, "--ixdeza-pack=built_in");
        server.StandardInput.WriteLine("run 120");
        server.StandardInput.Flush();
        string line;
        // Reads server lines until the readiness line appears. ReadLine returns null at end of
        // stream, and the assert that follows turns that into a failure rather than a hang.
        while ((line = server.StandardOutput.ReadLine()) != null && !line.StartsWith("IxdeZa production network server ready")) { }
        Assert.NotNull(line);

        var (_, output) = guest.Run("run 8\nscreen\n", "--ixdeza-network-role=client", "--ixdeza-network-address=localhost",
            "--ixdeza-network-port=" + port, "--ixdeza-pack=isekai");
        server.Kill(true);

        Assert.Contains("IxdeZa network session refused by localhost:" + port +
            ": GamePackMismatch: Expected game pack 'built_in:base'; received 'isekai:main'.", output);
        Assert.DoesNotContain("Túi đồ và chế tạo: E", output);
    }
}
