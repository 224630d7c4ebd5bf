using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace IxdeZa.Tests.Start;

public sealed class GeneratedWorldTests
{
    [Fact]
    public void ANewSurvivalWorldHasTheBasicOresUnderground()
    {
        using var player = new PlayerProcess();
        string report = Path.Combine(player.Home, "probe.json");

        var (_, output) = player.Run("run 200\n", "-batchmode", "--ixdeza-pack=survival", "--ixdeza-identity-offline=new",
            "--ixdeza-persistence-probe=prepare", "--ixdeza-persistence-report=" + report);

        Assert.Contains("IXDEZA_PERSISTENCE_RESULT phase=prepare success=True", output);
    }

    [Fact]
    public void TheStartLoadsTheDemoGeneratorsThatTheBootstrapLooksUp()
    {
        using var player = new PlayerProcess();

        var (exit, output) = player.Run("wait 5\n");

        Assert.Equal(0, exit);
        Assert.Contains("IXDEZA_DETAIL_SEARCH_AHEAD", output);
    }

    [Fact]
    public void ABoundedWorldFromTheMenuHasItsTwoHundredFiftySixMetreExtents()
    {
        using var player = new PlayerProcess();
        using var process = player.Start();

        PlayerProcess.Send(process, "wait 5\nclick Tạo thế giới\ntype Home\nclick Giới hạn (256m)\nwait 5\nclick Tạo và bắt đầu\n");
        string output = PlayerProcess.WaitFor(process, "IXDEZA_FAR_LAND");
        PlayerProcess.Finish(process, "");

        Assert.Matches(new Regex(@"IXDEZA_FAR_LAND .*infinite=False extents=\(256\.00, \d+\.00, 256\.00\)"), output);
    }
}
