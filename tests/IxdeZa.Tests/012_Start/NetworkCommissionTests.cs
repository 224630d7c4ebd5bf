using System.Diagnostics;
using Xunit;
using static IxdeZa.Tests.Start.PlayerProcess;

namespace IxdeZa.Tests.Start;

public sealed class NetworkCommissionTests
{
    const string Jump = "key Space\nhold W 24\nrun 0.3\n";

    [Fact]
    public void AClientGathersCraftsResolvesAndTurnsInTheGuildCommissionThroughTheServer()
    {
        int port = FreePort();
        using var host = new PlayerProcess();
        using var guest = new PlayerProcess();
        using var server = host.StartServer(port, "isekai", 400);

        using var client = guest.Start(Client(port, "isekai"));
        try
        {
            // From the village approach the player walks to the supply rack before the guild gate and
            // faces its paper wall.
            PlayerProcess.Screen(client, "run 10\nhold W 228\nrun 0.5\nlook -900 0\nrun 0.2\nhold W 48\nrun 0.5\nlook 900 140\nrun 0.3\n");
            string aimed = Aim(client, "aim\n");
            Assert.EndsWith("PaperWall", aimed);
            Hit(client, aimed);
            // It climbs onto the rack, where the drop lies, and gathers the other two supplies there.
            Assert.Contains("1/3", PlayerProcess.Screen(client, "key Space\nhold W 15\nrun 1\nkey Space\nhold W 15\nrun 2\n"));
            Hit(client, Aim(client, "look -900 -720\nrun 0.3\naim\n"));
            Hit(client, Aim(client, "look 1800 0\nrun 0.3\naim\n"));
            Assert.Contains("Chế tạo một Kết giới Hội.", WaitFor(client, "Chế tạo một Kết giới Hội."));

            // The server crafts the guild ward (R) from the three supplies.
            Assert.Contains("[1 Kết giới Hội]", WaitFor(client, "[1 Kết giới Hội]", "key R\n"));

            // Back at the approach it weakens the road mimic until the server resolves it.
            string shown = PlayerProcess.Screen(client, "look 0 480\nhold W 48\nrun 0.5\nlook 900 0\n" + string.Concat(Enumerable.Repeat(Jump, 11)) +
                "hold W 15\nrun 1\nlook -226 -150\nrun 0.5\n");
            for (int i = 0; i < 12 && !shown.Contains("Làm suy yếu"); i++) shown = PlayerProcess.Screen(client, "look 0 -25\nrun 0.3\n");
            // A little further down the crosshair rests on the creature's body, not on its edge.
            Assert.Contains("Làm suy yếu", PlayerProcess.Screen(client, "look 0 -25\nrun 0.3\n"));
            Assert.Contains("Trở về Hội để nộp ủy thác.", WaitFor(client, "Trở về Hội để nộp ủy thác.", "key Q\nrun 1\n"));

            // At the commission board inside the guild hall it turns the commission in (T): the ward is spent.
            shown = PlayerProcess.Screen(client, "look 2026 900\nlook 0 -890\n" + string.Concat(Enumerable.Repeat(Jump, 16)) + "key T\nrun 2\n");
            shown = WaitFor(client, "Ủy thác đã hoàn thành.", "", shown);
            Assert.Contains("Ủy thác đã hoàn thành.", shown);
            Assert.DoesNotContain("[1 Kết giới Hội]", shown);

            // The commission's attribute point is spent from the character panel (P) and retrained at the board.
            Assert.Contains("Điểm thuộc tính chưa dùng: 1", PlayerProcess.Screen(client, "key P\nrun 1\n"));
            shown = WaitFor(client, "Điểm thuộc tính chưa dùng: 0", "click Cộng điểm\n");
            Assert.Contains("Cấp bậc: 1 / 10", shown);
            shown = WaitFor(client, "Điểm thuộc tính chưa dùng: 1", "click Tái rèn\n");
            Assert.Contains("Điểm thuộc tính chưa dùng: 1", shown);
        }
        finally
        {
            foreach (var process in new[] { client, server }) if (!process.HasExited) process.Kill(true);
        }
    }

    static void Hit(Process process, string aimed)
    {
        Assert.StartsWith("aim ", aimed);
        Assert.NotEqual(aimed, HitUntilChanged(process, aimed));
    }

    /// <summary>Sends <paramref name="input"/> and lets a second pass, again and again, until the screen shows <paramref name="text"/>.</summary>
    static string WaitFor(Process process, string text, string input = "", string shown = "")
    {
        for (int i = 0; i < 10 && !shown.Contains(text); i++) shown = PlayerProcess.Screen(process, input + "run 1\n");
        return shown;
    }
}
