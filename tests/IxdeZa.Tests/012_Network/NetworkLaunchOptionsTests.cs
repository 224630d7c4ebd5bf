/*
 * Exercises IxdeZaNetworkLaunchOptions.TryParse over command-line arrays. With a role present it
 * returns true with the endpoint, pack and pickup values filled in. With no role it returns false
 * and a null result, and a malformed network launch throws ArgumentException instead of returning
 * false.
 */
using IxdeZa.Bootstrap;
using IxdeZa.Packs.BuiltIn;
using Xunit;

namespace IxdeZa.Tests.BootstrapNetwork;

public sealed class NetworkLaunchOptionsTests
{
    [Fact]
    public void ServerAndClientTakeTheirEndpointsFromTheCommandLine()
    {
        Assert.True(IxdeZaNetworkLaunchOptions.TryParse(new[]
        {
            "-batchmode", "--ixdeza-network-role=server", "--ixdeza-network-bind=lan.example",
            "--ixdeza-network-port=7791", "--ixdeza-pack=isekai"
        }, out var server));
        Assert.Equal(IxdeZaNetworkRole.Server, server.Role);
        Assert.Equal("lan.example", server.ServerBindAddress);
        Assert.Equal(7791, server.Port);
        Assert.Equal(IxdeZaBuiltInPack.Isekai, server.Pack);

        // The role value matches regardless of case ("Client"). A client gets an empty bind
        // address rather than null, and "false" turns auto pickup off.
        Assert.True(IxdeZaNetworkLaunchOptions.TryParse(new[]
        {
            "--ixdeza-network-role=Client", "--ixdeza-network-address=play.example",
            "--ixdeza-network-port=7792", "--ixdeza-network-auto-pickup=false"
        }, out var client));
        Assert.Equal(IxdeZaNetworkRole.Client, client.Role);
        Assert.Equal("play.example", client.Address);
        Assert.Equal(string.Empty, client.ServerBindAddress);
        Assert.Equal(7792, client.Port);
        Assert.False(client.AutoPickup);

        // Without a role the ordinary one-player start goes on and no network root is made.
        Assert.False(IxdeZaNetworkLaunchOptions.TryParse(new[] { "--ixdeza-network-port=7791" }, out var none));
        Assert.Null(none);
    }

    /// <summary>
    /// Each row is one broken launch: an unknown role, a bind address given to a client, a port
    /// above 65535, a port with a sign, a pickup value other than true or false, and an offline
    /// identity flag beside the server role.
    /// </summary>
    [Theory]
    [InlineData("--ixdeza-network-role=host")]
    [InlineData("--ixdeza-network-role=client", "--ixdeza-network-bind=lan.example")]
    [InlineData("--ixdeza-network-role=server", "--ixdeza-network-port=70000")]
    [InlineData("--ixdeza-network-role=server", "--ixdeza-network-port=+7791")]
    [InlineData("--ixdeza-network-role=client", "--ixdeza-network-auto-pickup=yes")]
    [InlineData("--ixdeza-network-role=server", "--ixdeza-identity-offline=new")]
    public void ABrokenNetworkLaunchIsABootError(params string[] arguments)
    {
        Assert.Throws<System.ArgumentException>(() => IxdeZaNetworkLaunchOptions.TryParse(arguments, out _));
    }
}
