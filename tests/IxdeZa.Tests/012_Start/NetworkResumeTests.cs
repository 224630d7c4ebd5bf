using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Xunit;

namespace IxdeZa.Tests.Start;

/// <summary>
/// A client leaves and comes back within its process, as the program's owner-session probe does it
/// (the client's own transport is stopped and started again): the hello carries the authenticator's
/// resume token, so the session resumes the same actor with the inventory the server kept for it.
/// </summary>
public sealed class NetworkResumeTests
{
    [Fact]
    public void AClientThatLeavesAndComesBackResumesItsActorWithItsInventory()
    {
        int port = PlayerProcess.FreePort();
        using var host = new PlayerProcess();
        using var shooter = new PlayerProcess();
        using var observer = new PlayerProcess();
        string reports = Path.Combine(host.Home, "reports");
        string Report(string name) => "--ixdeza-owner-session-report=" + Path.Combine(reports, name + ".json");
        string[] client = PlayerProcess.Client(port, "isekai");

        using var server = host.StartServer(port, "isekai", 240, Report("server"));

        var clients = new[] { shooter.Start([.. client, Report("shooter")]), observer.Start([.. client, Report("observer"), "--ixdeza-owner-session-role=observer"]) };
        try
        {
            foreach (var process in clients)
            {
                _ = process.StandardOutput.ReadToEndAsync();
                _ = process.StandardError.ReadToEndAsync();
                process.StandardInput.Write("run 150\nquit\n");
                process.StandardInput.Flush();
            }
            foreach (var process in clients) Assert.True(process.WaitForExit(TimeSpan.FromMinutes(3)));
            Assert.True(server.WaitForExit(TimeSpan.FromMinutes(1)));
            foreach (string name in new[] { "server", "shooter", "observer" })
            {
                using var verdict = JsonDocument.Parse(File.ReadAllText(Path.Combine(reports, name + ".json")));
                Assert.True(verdict.RootElement.GetProperty("success").GetBoolean(), name + ": " + verdict.RootElement.GetProperty("failure").GetString());
            }

            // The leaving client's caches were emptied while it was gone, and it came back as the same
            // actor, its shells and inventory revision as the server had kept them.
            using var shot = JsonDocument.Parse(File.ReadAllText(Path.Combine(reports, "shooter.json")));
            Assert.True(shot.RootElement.GetProperty("disconnectedCacheCleared").GetBoolean());
            Assert.True(shot.RootElement.GetProperty("resumedSameActor").GetBoolean());
        }
        finally
        {
            foreach (var process in clients.Append(server)) if (!process.HasExited) process.Kill(true);
            foreach (var process in clients) process.Dispose();
        }
    }
}
