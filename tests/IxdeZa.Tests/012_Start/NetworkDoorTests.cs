using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace IxdeZa.Tests.Start;

/// <summary>
/// A door across processes on a built-in server, through the door process probe the program starts
/// from its own flags: one client opens a turned door through the server, a late joiner sees it open
/// and turned the same way, the two race to open it again (one wins, one conflicts), the late joiner
/// reconnects.
/// </summary>
public sealed class NetworkDoorTests
{
    [Fact]
    public void ADoorOpenedThroughTheServerKeepsItsStateRevisionAndTurnForEveryClient()
    {
        int port = PlayerProcess.FreePort();
        using var host = new PlayerProcess();
        using var actor = new PlayerProcess();
        using var observer = new PlayerProcess();
        string reports = Path.Combine(host.Home, "reports"), signal = Path.Combine(reports, "signal");
        string Report(string name) => "--ixdeza-door-network-report=" + Path.Combine(reports, name + ".json");
        string[] client = PlayerProcess.Client(port, "built_in");

        using var server = host.StartServer(port, "built_in", 240, Report("server"), "--ixdeza-door-network-signal=" + signal);
        var clients = new List<Process> { actor.Start([.. client, Report("actor")]) };
        try
        {
            void Play(Process process)
            {
                _ = process.StandardOutput.ReadToEndAsync();
                _ = process.StandardError.ReadToEndAsync();
                PlayerProcess.Send(process, "run 200\nquit\n");
            }
            Play(clients[0]);
            // The server writes the signal once the actor's first open is done; the observer joins then.
            for (int i = 0; i < 1200 && !File.Exists(signal) && !clients[0].HasExited; i++) Thread.Sleep(100);
            Assert.True(File.Exists(signal), "the actor's open never reached the server");
            clients.Add(observer.Start([.. client, Report("observer"), "--ixdeza-door-network-role=observer"]));
            Play(clients[1]);
            foreach (var process in clients) Assert.True(process.WaitForExit(TimeSpan.FromMinutes(4)));
            Assert.True(server.WaitForExit(TimeSpan.FromMinutes(1)));
            foreach (string name in new[] { "server", "actor", "observer" })
            {
                using var verdict = JsonDocument.Parse(File.ReadAllText(Path.Combine(reports, name + ".json")));
                Assert.True(verdict.RootElement.GetProperty("success").GetBoolean(), name + ": " + verdict.RootElement.GetProperty("failure").GetString());
            }
        }
        finally
        {
            foreach (var process in clients.Append(server)) if (!process.HasExited) process.Kill(true);
            foreach (var process in clients) process.Dispose();
        }
    }
}
