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

        // Looking down at the approach, the client draws the shrine-stone path the server holds.
        var (exit, output) = guest.Run("run 10\nlook 0 -300\nrun 1\naim\nrun 19\nscreen\n", PlayerProcess.Client(port, "isekai"));
        server.Kill(true);

        Assert.Equal(0, exit);
        Assert.Contains("IxdeZa production network client ready with pack isekai:main on localhost:" + port + ".", output);
        Assert.Contains("Máu  100 / 100", output);
        Assert.Contains("aim 58 18 -18 ShrineStone", output);
    }
}
