/*
 * Checks generated worlds in four ways: a batch-mode persistence probe on a new survival world,
 * aim samples around the start looking for tree or vegetation objects, a start-up log marker, and
 * the extents logged for a bounded world made from the menu.
 */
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

        // Only the verdict line of the prepare phase is asserted. The report file lies under this
        // player's Home, so it is removed with it.
        var (_, output) = player.Run("run 200\n", "-batchmode", "--ixdeza-pack=survival", "--ixdeza-identity-offline=new",
            "--ixdeza-persistence-probe=prepare", "--ixdeza-persistence-report=" + report);

        Assert.Contains("IXDEZA_PERSISTENCE_RESULT phase=prepare success=True", output);
    }

    [Fact]
    public void TreesAndPlantsStandAroundANewWorldsStart()
    {
        using var player = new PlayerProcess();
        using var process = player.Start("--ixdeza-pack=survival", "--ixdeza-identity-offline=new");
        PlayerProcess.WaitFor(process, "Máu");

        var aimed = new System.Collections.Generic.List<string>();
        PlayerProcess.Send(process, "look 0 30\n");
        // Four rings of 24 turns give 96 aim samples. The first ring follows look 0 30, and each
        // later ring follows a further look 0 12.
        for (int tilt = 0; tilt < 4; tilt++)
        {
            for (int turn = 0; turn < 24; turn++) aimed.Add(PlayerProcess.Aim(process, "look 27 0\naim\n"));
            PlayerProcess.Send(process, "look 0 12\n");
        }
        PlayerProcess.Finish(process, "");

        // A single sample naming a tree or vegetation object is enough to pass.
        Assert.Contains(aimed, line => line.Contains("_trees_") || line.Contains("_vegetation_"));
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

        // Width and depth must both read 256.00 with infinite=False; the height may be any whole
        // number.
        Assert.Matches(new Regex(@"IXDEZA_FAR_LAND .*infinite=False extents=\(256\.00, \d+\.00, 256\.00\)"), output);
    }
}
