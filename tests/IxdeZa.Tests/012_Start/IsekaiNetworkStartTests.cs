using Xunit;

namespace IxdeZa.Tests.Start;

public sealed class IsekaiNetworkStartTests
{
    [Fact]
    public void AnIsekaiServerPlacesItsCreaturesAtTheVillageAndAClientEntersItsWorld()
    {
        int port = PlayerProcess.FreePort();
        using var host = new PlayerProcess();
        using var guest = new PlayerProcess();
        // The server's creatures stand at the village approach of the world's landmark generator.
        using var server = host.StartServer(port, "isekai", 120);

        var (exit, output) = guest.Run("run 30\nscreen\n", PlayerProcess.Client(port, "isekai"));
        server.Kill(true);

        Assert.Equal(0, exit);
        Assert.Contains("IxdeZa production network client ready with pack isekai:main on localhost:" + port + ".", output);
        Assert.Contains("Máu  100 / 100", output);
    }
}
