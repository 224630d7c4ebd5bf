using System.IO;
using System.Text.Json;
using Xunit;

namespace IxdeZa.Tests.Start;

/// <summary>
/// The authored design restart, as the program's own probe runs it from its flags: prepare finds
/// the waymarker the generator placed near spawn, checks every cell against its source, breaks one
/// and saves; restore loads that world cold and finds the placement and the break as they were.
/// The world is one whose waymarker shares its chunk with a tree.
/// </summary>
public sealed class AuthoredDesignRestartTests
{
    [Fact]
    public void TheGeneratedWaymarkerMatchesItsSourceThroughPrepareAndRestore()
    {
        using var player = new PlayerProcess();
        string catalog = Path.Combine(player.Home, "catalog"), prepare = Path.Combine(player.Home, "prepare.json");
        foreach (string[] phase in new[] {
            new[] { "prepare", "--ixdeza-authored-world-id=1ffee391-4d0f-4e11-9407-8e05f3a0dfc7" },
            new[] { "restore", "--ixdeza-authored-prior=" + prepare } })
        {
            string report = Path.Combine(player.Home, phase[0] + ".json");
            var (exitCode, output) = player.Run("run 300\n", "--ixdeza-authored-phase=" + phase[0],
                "--ixdeza-authored-report=" + report, "--ixdeza-authored-catalog=" + catalog, phase[1]);

            Assert.True(File.Exists(report), output);
            using var verdict = JsonDocument.Parse(File.ReadAllText(report));
            Assert.True(verdict.RootElement.GetProperty("success").GetBoolean(), verdict.RootElement.GetProperty("failure").GetString());
            Assert.Equal(0, exitCode);
        }
    }
}
