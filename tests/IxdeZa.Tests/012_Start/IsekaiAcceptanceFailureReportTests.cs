using System.IO;
using Xunit;

namespace IxdeZa.Tests.Start;

/// <summary>
/// The Isekai offline acceptance probe, as its flags start it: a phase that fails still leaves its
/// failure report and ends the process.
/// </summary>
public sealed class IsekaiAcceptanceFailureReportTests
{
    [Fact]
    public void ARestoreWithNoSaveToRestoreWritesItsFailureAndExits()
    {
        using var player = new PlayerProcess();
        string report = Path.Combine(player.Home, "acceptance", "report.json");

        var (exit, _) = player.Run("wait 200000\n", "-batchmode", "--ixdeza-pack=isekai",
            "--ixdeza-isekai-offline-acceptance-phase=restore", "--ixdeza-isekai-acceptance-report=" + report);

        Assert.Equal(1, exit);
        Assert.Contains("Restore phase expected a restored save", File.ReadAllText(report));
    }
}
