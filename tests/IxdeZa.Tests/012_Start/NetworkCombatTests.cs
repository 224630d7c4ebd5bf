using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;
using static IxdeZa.Tests.Start.PlayerProcess;

namespace IxdeZa.Tests.Start;

/// <summary>
/// Combat across processes on an Isekai server: a spell cast from one client's HUD, and the
/// melee, hitscan and timed-projectile process probes the program starts from its own flags.
/// </summary>
public sealed class NetworkCombatTests
{
    static readonly Regex Health = new(@"^Máu\s+(\d+) / (\d+)$", RegexOptions.Multiline);

    [Fact]
    public void AnEmberBoltCastByOneClientIsPaidByItsCasterAndHurtsTheOther()
    {
        int port = FreePort();
        using var host = new PlayerProcess();
        using var first = new PlayerProcess();
        using var second = new PlayerProcess();
        using var server = host.StartServer(port, "isekai", 240);
        string[] client = Client(port, "isekai");
        using var one = first.Start(client);
        using var two = second.Start(client);
        try
        {
            // Both players spawn at the same place; the second is unhurt before the cast.
            Assert.Equal("100", Health.Match(PlayerProcess.Screen(two, "run 8\n")).Groups[1].Value);
            string caster = PlayerProcess.Screen(one, "run 8\nkey X\nrun 2\n");
            Assert.Contains("Pháp lực  90 / 100", caster);

            string seen = "100";
            for (int i = 0; i < 20 && seen == "100"; i++) seen = Health.Match(PlayerProcess.Screen(two, "run 0.5\n")).Groups[1].Value;
            Assert.True(int.Parse(seen) < 100, "the other player's health stayed " + seen);
        }
        finally
        {
            foreach (var process in new[] { one, two, server }) if (!process.HasExited) process.Kill(true);
        }
    }

    /// <summary>
    /// The program's own process probes: the server seeds a sword and mace, a shotgun with shells,
    /// or grenades, and checks each outcome; the strike is sent by the probe, while the shot and
    /// the throw come from a right click on the client once it marks itself ready.
    /// </summary>
    [Theory]
    [InlineData("--ixdeza-network-melee-probe-role=server --ixdeza-network-melee-probe-report={0}/server.json",
        "--ixdeza-network-melee-probe-role=client --ixdeza-network-melee-probe-report={0}/client.json", null, null)]
    [InlineData("--ixdeza-hitscan-probe-report={0}/server.json",
        "--ixdeza-hitscan-probe-report={0}/client.json --ixdeza-hitscan-probe-input=os --ixdeza-hitscan-probe-ready={0}/ready", null, "ready")]
    [InlineData("--ixdeza-timed-projectile-probe-report={0}/server.json",
        "--ixdeza-timed-projectile-probe-report={0}/client.json --ixdeza-timed-projectile-probe-role=owner --ixdeza-timed-projectile-interactive",
        "--ixdeza-timed-projectile-probe-report={0}/observer.json --ixdeza-timed-projectile-probe-role=observer", "client.json.ready")]
    public void AStrikeAShotAndAThrowAreDecidedByTheServerAndSeenByTheirClients(string serverProbe, string ownerProbe, string? observerProbe, string? readyMarker)
    {
        int port = FreePort();
        using var host = new PlayerProcess();
        using var owner = new PlayerProcess();
        using var observer = new PlayerProcess();
        string reports = Path.Combine(host.Home, "reports");
        Directory.CreateDirectory(reports);
        string[] Args(string probe) => string.Format(probe, reports).Split(' ');

        using var server = host.StartServer(port, "isekai", 240, Args(serverProbe));
        var clients = new List<Process> { owner.Start(Client(port, "isekai").Concat(Args(ownerProbe)).ToArray()) };
        if (observerProbe != null) clients.Add(observer.Start(Client(port, "isekai").Concat(Args(observerProbe)).ToArray()));
        try
        {
            foreach (var process in clients)
            {
                _ = process.StandardOutput.ReadToEndAsync();
                _ = process.StandardError.ReadToEndAsync();
            }
            if (readyMarker != null)
            {
                // Time passes until the owner marks itself ready, then the player right-clicks once.
                string ready = Path.Combine(reports, readyMarker);
                for (int i = 0; i < 240 && !File.Exists(ready); i++) { foreach (var process in clients) Send(process, "run 0.5\n"); Thread.Sleep(500); }
                Send(clients[0], "mouse right\n");
            }
            // Each probe client quits once the server has given its verdict.
            foreach (var process in clients) Send(process, "run 150\nquit\n");
            foreach (var process in clients) Assert.True(process.WaitForExit(TimeSpan.FromMinutes(3)));
            foreach (string report in Directory.GetFiles(reports, "*.json"))
            {
                using var verdict = JsonDocument.Parse(File.ReadAllText(report));
                Assert.True(verdict.RootElement.GetProperty("success").GetBoolean(),
                    Path.GetFileName(report) + ": " + verdict.RootElement.GetProperty("failure").GetString());
            }
            Assert.Equal(clients.Count + 1, Directory.GetFiles(reports, "*.json").Length);
        }
        finally
        {
            foreach (var process in clients.Append(server)) if (!process.HasExited) process.Kill(true);
            foreach (var process in clients) process.Dispose();
        }
    }
}
