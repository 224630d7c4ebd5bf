using Xunit;
using static IxdeZa.Tests.Start.PlayerProcess;

namespace IxdeZa.Tests.Start;

/// <summary>A pack started by its option alone (no identity option): its own world and save.</summary>
public sealed class PackStartTests
{
    [Fact]
    public void MoonfallsMapNamesItsSettlements()
    {
        Play(new[] { "--ixdeza-pack=isekai" }, game =>
        {
            WaitFor(game, "CÔNG HỘI");
            string map = Screen(game, "key M\nwait 2\n");
            foreach (string name in new[] { "Làng Moonfall", "Tiền đồn Pine Ridge", "Thương cảng Riverbend" }) Assert.Contains(name, map);
        });
    }

    [Fact]
    public void ANewSurvivalWorldShowsItsPlayersHealth()
    {
        Play(new[] { "--ixdeza-pack=survival" }, game => Assert.Contains("Máu  100 / 100", WaitFor(game, "Máu  ")));
    }

    /// <summary>Starts the program with <paramref name="args"/> and its own HOME, plays, and ends it.</summary>
    internal static void Play(string[] args, System.Action<System.Diagnostics.Process> play)
    {
        using var player = new PlayerProcess();
        using var game = player.Start(args);
        try
        {
            play(game);
        }
        finally
        {
            if (!game.HasExited) game.Kill(true);
        }
    }
}
