using System.IO;
using Xunit;

namespace IxdeZa.Tests.Start;

/// <summary>
/// The persistence probe's creative menu route, as its flags start it: a creative world made
/// through the menu, where each creative place and break is published as its own generation.
/// </summary>
public sealed class CreativePersistenceTests
{
    [Fact]
    public void EachCreativePlaceAndBreakFromTheMenuIsSavedAsOneGeneration()
    {
        using var player = new PlayerProcess();
        var (exitCode, output) = player.Run("run 240\n",
            "--ixdeza-persistence-probe=prepare",
            "--ixdeza-persistence-report=" + Path.Combine(player.Home, "creative.json"),
            "--ixdeza-persistence-menu=true",
            "--ixdeza-persistence-catalog=" + Path.Combine(player.Home, "catalog"),
            "--ixdeza-persistence-creative=true");

        Assert.Contains("IXDEZA_PERSISTENCE_RESULT phase=prepare success=True", output);
        Assert.Equal(0, exitCode);
    }
}
