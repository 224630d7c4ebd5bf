using System.IO;
using System.Text.Json;
using Xunit;

namespace IxdeZa.Tests.Start;

/// <summary>
/// The design sample export, as the program's own probe runs it from its flags: a creative world
/// made through the launch shell, and once the root is ready with no generation work (the world
/// entered, its player UI and design panel built), a tree, a house and a road built and each
/// exported through the design extraction.
/// </summary>
public sealed class DesignSampleTests
{
    [Fact]
    public void TheDesignSampleProbeBuildsAndExportsItsThreeSamplesOnceTheWorldIsEntered()
    {
        using var player = new PlayerProcess();
        string report = Path.Combine(player.Home, "samples.json");
        var (exitCode, output) = player.Run("run 240\n",
            "--ixdeza-design-samples-catalog=" + Path.Combine(player.Home, "catalog"),
            "--ixdeza-design-samples-report=" + report);

        Assert.True(File.Exists(report), output);
        using var verdict = JsonDocument.Parse(File.ReadAllText(report));
        Assert.True(verdict.RootElement.GetProperty("success").GetBoolean(), verdict.RootElement.GetProperty("failure").GetString());
        Assert.Equal(3, verdict.RootElement.GetProperty("sources").GetArrayLength());
        Assert.Equal(0, exitCode);
    }
}
