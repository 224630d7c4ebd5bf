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
        int port = PlayerProcess.FreePort();
        using var host = new PlayerProcess();
        using var guest = new PlayerProcess();
        using var server = host.StartServer(port, pack, 120);

        // The client's HUD is built when the server accepts its session.
        var (exit, output) = guest.Run("run 30\nscreen\n", PlayerProcess.Client(port, pack));
        server.Kill(true);

        Assert.Equal(0, exit);
        Assert.Contains("IxdeZa production network client ready with pack " + packId + " on localhost:" + port + ".", output);
        Assert.Contains(hud, output);
    }
}
