using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace IxdeZa.Tests.Start;

/// <summary>The scenes besides IxdeZa, each started with `--scene=<name>` and played through the devices.</summary>
public sealed class SceneTests
{
    static string Screen(Process scene, string input) => PlayerProcess.Screen(scene, input);

    /// <summary>The distances at which the camera shows objects named <paramref name="name"/>.</summary>
    static float[] Seen(string output, string name) =>
        Regex.Matches(output, "^view " + Regex.Escape(name) + " ([0-9.]+) m", RegexOptions.Multiline)
            .Select(m => float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();

    /// <summary>Lets frames pass, 60 at a time, until the camera shows <paramref name="name"/> within <paramref name="metres"/>.</summary>
    static string WaitNear(Process scene, string name, float metres, int count = 1)
    {
        string read = "";
        for (int i = 0; i < 100 && Seen(read, name).Count(d => d < metres) < count; i++) read = Screen(scene, "wait 60\nview\n");
        return read;
    }

    static int AimedY(string aim) => int.Parse(aim.Split(' ')[2], CultureInfo.InvariantCulture);

    /// <summary>
    /// Looks down before the player until the player stands on the world's grass (the spawn takes
    /// frames as the machine allows); the aimed ground.
    /// </summary>
    static string Stand(Process scene)
    {
        string aim = PlayerProcess.Aim(scene, "look 0 -200\naim\n");
        for (int i = 0; i < 100 && !aim.Contains("grasslandtop"); i++) aim = PlayerProcess.Aim(scene, "wait 10\naim\n");
        return aim;
    }

    /// <summary>Starts the scene and has the player stand, looking ahead again.</summary>
    static Process Started(PlayerProcess player, string name)
    {
        Process scene = player.Start("--scene=" + name);
        Stand(scene);
        return PlayerProcess.Send(scene, "look 0 200\n");
    }

    static void Ends(Process scene) => Assert.Equal(0, PlayerProcess.Finish(scene, "").ExitCode);

    [Fact]
    public void TheWorkshopBuildsSculptsPaintsUndoesFromItsPanelAndCaptures()
    {
        using var player = new PlayerProcess();
        using var scene = player.Start("--scene=VoxelWorkshop");

        // The floating board settles before the player once the player stands.
        string ground = Stand(scene);
        Screen(scene, "wait 30\n");
        string built = PlayerProcess.Aim(scene, "mouse left\naim\n");
        // Painted in another colour than the block was placed with, then sculpted.
        string edits = Screen(scene, "key 3\nkey C\nmouse left\n") + Screen(scene, "key 2\nmouse left\n");
        // The Undo button hangs on the floating board, up and to the left of the aimed ground. The
        // board bobs 0.06 m with real time, so the look rises a little at a time until E meets it.
        string undone = Screen(scene, "look -140 240\nwait 1\nkey E\n");
        int raised = 240;
        for (; raised < 272 && !undone.Contains("Undo: Sculpt"); raised += 8) undone = Screen(scene, "look 0 8\nwait 1\nkey E\n");
        string captured = Screen(scene, $"look 140 -{raised}\nkey 5\nmouse left\nmouse right\nkey F8\n");
        Ends(scene);

        Assert.Equal(AimedY(ground) + 1, AimedY(built));
        Assert.Contains("(Workshop Runtime)", built);
        Assert.All(new[] { "Paint stroke", "Add micro applied", "Undo 3" }, status => Assert.Contains(status, edits));
        Assert.Contains("Undo: Sculpt", undone);
        Assert.Contains("Undo 2", undone);
        Assert.Matches("Captured [1-9][0-9]* model bit", captured);
    }

    [Fact]
    public void TheGalleryOpensWithItsSamplesAndItsCloseButtonClosesIt()
    {
        using var player = new PlayerProcess();

        var (exit, output) = player.Run("wait 5\nscreen\nclick Đóng\nwait 5\nscreen\n", "--scene=UiComponentGallery");

        string[] screens = output.Split("--\n");
        Assert.Equal(0, exit);
        Assert.Contains("THƯ VIỆN GIAO DIỆN HỆ THỐNG", screens[0]);
        Assert.Contains("Không đủ nguyên liệu để chế tạo", screens[0]);
        Assert.Contains("[Thử lại]", screens[0]);
        Assert.DoesNotContain("THƯ VIỆN GIAO DIỆN HỆ THỐNG", screens[1]);
    }

    [Fact]
    public void TheGrenadeFallsBeforeThePlayerAndBlowsAHoleInTheGround()
    {
        using var player = new PlayerProcess();
        using var scene = player.Start("--scene=GrenadeExploder");

        string ground = Stand(scene);
        string now = ground;
        for (int i = 0; i < 20 && now == ground; i++) now = PlayerProcess.Aim(scene, "wait 30\naim\n");
        Ends(scene);

        Assert.StartsWith("aim 0 ", ground);
        Assert.True(AimedY(now) <= AimedY(ground) - 3, ground + " -> " + now);
    }

    [Fact]
    public void TheConverterTestPlacesItsConvertedTreeBeforeThePlayer()
    {
        using var player = new PlayerProcess();
        using var scene = Started(player, "DemoConverterTest");

        string output = Screen(scene, "key T\nwait 30\nview\n");
        Ends(scene);

        Assert.Contains("[ConverterTest] Tree model created: 184 vertices", output);
        Assert.Contains("[ConverterTest] PBR voxel created: 24 vertices", output);
        Assert.Single(Seen(output, "Test_TreeModel"));
    }

    [Fact]
    public void ThePathFindingAgentsFindTheirWayToThePlayer()
    {
        using var player = new PlayerProcess();
        using var scene = Started(player, "DemoNativePathFinding");

        string first = Screen(scene, "wait 90\nview\n");
        string later = WaitNear(scene, "Agent(Clone)", 3f, 5);
        Ends(scene);

        // The course stands before the player and the agents start 12 to 30 metres out.
        Assert.Contains("\"1 VOXEL DOOR / small only\"", first);
        Assert.DoesNotContain(Seen(first, "Agent(Clone)"), d => d < 3f);
        Assert.True(Seen(later, "Agent(Clone)").Count(d => d < 3f) >= 5, later);
    }

    [Fact]
    public void TheLabelTurnsToFaceThePlayerWhoWalkedPastIt()
    {
        using var player = new PlayerProcess();
        using var scene = Started(player, "DemoLabelBillboard");

        string output = Screen(scene, "hold W 150\nlook 900 0\nwait 1\nview\n");
        Ends(scene);

        Assert.Contains("\"LABEL / faces the camera\"", output);
        Assert.DoesNotContain("(turned away)", output);
    }

    [Fact]
    public void TheFoeComesToThePlayer()
    {
        using var player = new PlayerProcess();
        using var scene = Started(player, "FoeController");

        // The foe starts twelve metres before the player.
        string later = WaitNear(scene, "Foe", 6f);
        Ends(scene);

        Assert.Contains(Seen(later, "Foe"), d => d < 6f);
    }
}
