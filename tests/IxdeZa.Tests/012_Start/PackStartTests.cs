using System.Collections.Generic;
using System.Linq;
using Xunit;
using static IxdeZa.Tests.Start.PlayerProcess;

namespace IxdeZa.Tests.Start;

/// <summary>A pack started by its option alone (no identity option): its own world and save.</summary>
public sealed class PackStartTests
{
    [Fact]
    public void MoonfallsMapNamesItsSettlementsEmberBoltDefeatsTheRoadMimicAndTheGuildBoardOpens()
    {
        Play(new[] { "--ixdeza-pack=isekai" }, game =>
        {
            WaitFor(game, "CÔNG HỘI");
            string map = Screen(game, "key M\nwait 2\n");
            foreach (string name in new[] { "Làng Moonfall", "Tiền đồn Pine Ridge", "Thương cảng Riverbend" }) Assert.Contains(name, map);

            // The world (seed 1) lays Moonfall out the same each time: the player walks round to the
            // village approach, then up the road after the guild's waypoint until the guild is 7 m
            // ahead, where the road mimic stands 4 m away, a little to the right.
            // The view's yaw is kept in mouse pixels (10 a degree) from the start, which faces north.
            int yaw = 0;
            Send(game, "key M\n" + Walk(ref yaw, (1635, 2880), (31, 2914), (-1150, 347)));
            string shown = FollowWaypoint(game, ref yaw, metres => metres <= 7);
            // The view sweeps in from the right until it rests on the mimic.
            shown = Screen(game, Walk(ref yaw, (400, 0)) + "wait 2\n");
            for (int i = 0; i < 20 && !shown.Contains("Làm suy yếu"); i++) shown = Screen(game, Walk(ref yaw, (-30, 0)) + "wait 2\n");
            Assert.Contains("Làm suy yếu", shown);
            // Each bolt flies to it and takes 12 of its 100 health: the ninth defeats it.
            string bolts = Screen(game, string.Concat(Enumerable.Repeat("key X\nwait 160\n", 9)));
            Assert.Contains("Pháp lực  10 / 100", bolts);
            Assert.DoesNotContain("Làm suy yếu", bolts);

            // At the board inside the guild hall, straight north through the door by the waypoint, T
            // opens the board's commissions: two are accepted and one of them abandoned.
            FollowWaypoint(game, ref yaw, metres => metres <= 2);
            Assert.Contains("Hạn ngạch: 0/3", Screen(game, Walk(ref yaw, (-(yaw % 3600), 180)) + "key T\nwait 5\n"));
            Assert.Contains("Hạn ngạch: 2/3", Screen(game, "click Nhận\nwait 5\nclick Nhận\nwait 5\n"));
            Assert.Contains("Hạn ngạch: 1/3", Screen(game, "click Hủy\nwait 5\n"));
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

    static readonly string Arrows = "↑↗→↘↓↙←↖";

    /// <summary>
    /// Turns after the guild's waypoint and walks on in short steps until its
    /// distance satisfies <paramref name="done"/>; returns the last screen.
    /// </summary>
    static string FollowWaypoint(System.Diagnostics.Process game, ref int yaw, System.Func<int, bool> done)
    {
        string shown = Screen(game, "wait 2\n");
        for (int step = 0; step < 60; step++)
        {
            var waypoint = System.Text.RegularExpressions.Regex.Match(shown, "CÔNG HỘI  (.)  (\\d+) m");
            Assert.True(waypoint.Success, shown);
            if (done(int.Parse(waypoint.Groups[2].Value))) return shown;
            // 45 degrees an arrow, 10 mouse pixels a degree.
            int turn = Arrows.IndexOf(waypoint.Groups[1].Value[0]);
            if (turn > 4) turn -= 8;
            shown = Screen(game, Walk(ref yaw, (turn * 450, 15)) + "wait 2\n");
        }
        return shown;
    }

    /// <summary>
    /// Each leg turns by its mouse pixels (10 a degree; none for 0) and walks its frames, jumping
    /// once a second; <paramref name="yaw"/> adds up the turns.
    /// </summary>
    static string Walk(ref int yaw, params (int Look, int Frames)[] legs)
    {
        var lines = new List<string>();
        foreach (var (look, frames) in legs)
        {
            yaw += look;
            if (look != 0) lines.Add("look " + look + " 0");
            for (int left = frames; left > 0; left -= 60) lines.Add("key Space\nhold W " + System.Math.Min(60, left));
        }
        return string.Join("\n", lines) + "\n";
    }
}
