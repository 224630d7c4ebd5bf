/*
 * Runs one server and two clients, each with its own Home, and has every process write a JSON
 * report into one folder under the host's Home. The clients run a fixed run-then-quit script, and
 * the server must exit by itself within a minute after both clients have ended. Each report's
 * success flag and role-specific booleans are checked last.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Xunit;

namespace IxdeZa.Tests.Start;

/// <summary>
/// Surface attachments across processes on an Isekai server (its creatures stand in the world),
/// through the attachment process probe the program starts from its own flags: one client places a
/// torch on a block face and takes it back, the other sees it come and go, the first reconnects.
/// </summary>
public sealed class NetworkSettlementTests
{
    [Fact]
    public void ATorchPlacedAndRecoveredByOneClientIsDecidedByTheServerAndSeenByTheOther()
    {
        int port = PlayerProcess.FreePort();
        using var host = new PlayerProcess();
        using var actor = new PlayerProcess();
        using var observer = new PlayerProcess();
        string reports = Path.Combine(host.Home, "reports");
        Directory.CreateDirectory(reports);
        // Each process gets its own report file in the shared folder, named after its role.
        string Report(string name) => "--ixdeza-attachment-network-report=" + Path.Combine(reports, name + ".json");

        using var server = host.StartServer(port, "isekai", 240, Report("server"));

        string[] client = PlayerProcess.Client(port, "isekai");
        var clients = new[]
        {
            actor.Start(client.Append(Report("actor")).ToArray()),
            observer.Start(client.Append(Report("observer")).Append("--ixdeza-attachment-network-role=observer").ToArray()),
        };
        try
        {
            foreach (var process in clients)
            {
                // Both clients get the same script. The "quit" after "run 200" lets them end on
                // their own rather than being killed.
                process.StandardInput.Write("run 200\nquit\n");
                process.StandardInput.Flush();
                // Both output streams are drained and the text discarded, so a full pipe cannot
                // block a client while the test waits for it to exit.
                _ = process.StandardOutput.ReadToEndAsync();
                _ = process.StandardError.ReadToEndAsync();
            }
            // Clients are awaited before the server. A timeout fails the test, and the finally
            // block kills whatever is still running.
            foreach (var process in clients) Assert.True(process.WaitForExit(TimeSpan.FromMinutes(4)));
            Assert.True(server.WaitForExit(TimeSpan.FromMinutes(1)));

            JsonElement Verdict(string name)
            {
                var verdict = JsonDocument.Parse(File.ReadAllText(Path.Combine(reports, name + ".json"))).RootElement;
                // The report's failure text becomes the assert message, so a failed run names its
                // process and its reason.
                Assert.True(verdict.GetProperty("success").GetBoolean(), name + ": " + verdict.GetProperty("failure").GetString());
                return verdict;
            }
            var decided = Verdict("server");
            Assert.True(decided.GetProperty("placed").GetBoolean() && decided.GetProperty("recovered").GetBoolean());
            var owner = Verdict("actor");
            Assert.True(owner.GetProperty("inventoryRefunded").GetBoolean() && owner.GetProperty("actorReconnected").GetBoolean());
            var seen = Verdict("observer");
            Assert.True(seen.GetProperty("observerPlaced").GetBoolean() && seen.GetProperty("observerRecovered").GetBoolean());
        }
        finally
        {
            // Kill(true) ends the whole process tree. The server is disposed by its using
            // declaration, and the clients are disposed here.
            foreach (var process in clients.Append(server)) if (!process.HasExited) process.Kill(true);
            foreach (var process in clients) process.Dispose();
        }
    }
}
