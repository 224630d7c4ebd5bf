using System;
using System.Linq;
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
    public void FromMoonfallsStartEmberBoltDefeatsTheRoadMimicAndTheGuildBoardTakesAndDropsCommissions()
    {
        Play(new[] { "--ixdeza-pack=isekai" }, game =>
        {
            WaitFor(game, "CÔNG HỘI");
            // Seed 1 lays Moonfall out the same each time: the player walks east out of the bamboo
            // grove, south past the guild hall's west side, and up the road to 4 m before the road
            // mimic (the forest sprite stands 2 m to its left).
            var walk = new Walk(game);
            foreach (var (x, z) in new[] { (10.5, 148.5), (17.5, 133.5), (46.5, 45.5), (37.5, 10.5), (36.5, -14.5), (59.5, -16.5) })
                walk.To(x, z, 1.5);
            walk.To(59.5, -5.5, 0.8);
            // Looking a little down, the view sweeps in from the right until the crosshair rests on
            // the mimic (the HUD shows what it aims at within 0.1 s), then a little further in: each
            // bolt flies to it and takes 12 of its 100 health, the ninth defeats it.
            string shown = Screen(game, walk.Face(300) + "look 0 -100\nwait 8\n");
            for (int yaw = 275; yaw > -300 && !shown.Contains("Làm suy yếu"); yaw -= 25) shown = Screen(game, walk.Face(yaw) + "wait 8\n");
            Assert.Contains("Làm suy yếu", Screen(game, walk.Face(walk.Yaw - 50) + "wait 8\n"));
            string bolts = Screen(game, string.Concat(Enumerable.Repeat("key X\nwait 160\n", 9)));
            Assert.Contains("Pháp lực  10 / 100", bolts);
            Assert.DoesNotContain("Làm suy yếu", bolts);

            // Inside the hall, 7 m north of its door, T opens the board's commissions under its
            // Vietnamese title: two are accepted and one of them abandoned.
            walk.To(58.5, 0.5, 0.8);
            walk.To(58.5, 7.5, 1);
            string board = Screen(game, "key T\nwait 5\n");
            Assert.Contains("Ủy thác Moonfall", board);
            Assert.Contains("Hạn ngạch: 0/3", board);
            Assert.Contains("Hạn ngạch: 2/3", Screen(game, "click Nhận\nwait 5\nclick Nhận\nwait 5\n"));
            Assert.Contains("Hạn ngạch: 1/3", Screen(game, "click Hủy\nwait 5\n"));
        });
    }

    [Fact]
    public void ANewSurvivalWorldShowsItsPlayersHealth()
    {
        Play(new[] { "--ixdeza-pack=survival" }, game => Assert.Contains("Máu  100 / 100", WaitFor(game, "Máu  ")));
    }

    /// <summary>
    /// Walks the player over the world by its cells: looking straight down, the crosshair names the
    /// cell underfoot. The view's yaw is kept in mouse pixels (10 a degree) from the start, which
    /// faces north (+z); east (+x) is 900.
    /// </summary>
    sealed class Walk(System.Diagnostics.Process game)
    {
        public int Yaw { get; private set; }

        /// <summary>Turns to <paramref name="yaw"/>; returns the input that does it.</summary>
        public string Face(double yaw)
        {
            int turn = (((int)Math.Round(yaw) - Yaw) % 3600 + 5400) % 3600 - 1800;
            Yaw += turn;
            return "look " + turn + " 0\n";
        }

        /// <summary>
        /// Heads for (x, z) in short jumping steps until its cell's centre is within
        /// <paramref name="near"/>; a step that leaves the player in the same cell is followed by a
        /// sidestep, right and left in turn and further each time.
        /// </summary>
        public void To(double x, double z, double near)
        {
            (int X, int Z) last = (int.MinValue, 0);
            for (int step = 0, blocked = 0; step < 100; step++)
            {
                string[] cell = Aim(game, "look 0 -2000\nwait 1\naim\nlook 0 900\n").Split(' ');
                var at = (X: int.Parse(cell[1]), Z: int.Parse(cell[3]));
                double dx = x - at.X - 0.5, dz = z - at.Z - 0.5;
                double metres = Math.Sqrt(dx * dx + dz * dz);
                if (metres < near) return;
                string aside = "";
                if (at == last)
                {
                    Assert.True(++blocked < 7, $"blocked at {at} on the way to ({x}, {z})");
                    aside = "hold " + (blocked % 2 == 1 ? "D " : "A ") + 20 * ((blocked + 1) / 2) + "\n";
                }
                last = at;
                Send(game, Face(Math.Atan2(dx, dz) * 1800 / Math.PI) + aside + "key Space\nhold W " + Math.Min(30, (int)(metres * 12) + 4) + "\n");
            }
            Assert.Fail($"({x}, {z}) not reached");
        }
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
