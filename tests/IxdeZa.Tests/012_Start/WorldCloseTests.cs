/*
 * Plays a world made from the menu and closes it in two ways. Saving back to the main menu must
 * let the same process continue the world with an unchanged bag. The Ctrl+F9 playtest reset must
 * remove the offline save files and bring the runtime back to ready. NewWorldFromTheMenu is also
 * how DeviceTests reaches a creative world.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace IxdeZa.Tests.Start;

/// <summary>A world that closes on this runtime: back to the menu, and the playtest reset.</summary>
public sealed class WorldCloseTests
{
    [Fact]
    public void SaveAndReturnToTheMenuShowsTheMenuAndContinuesTheWorldWithItsBag()
    {
        using var player = new PlayerProcess();
        using var process = NewWorldFromTheMenu(player);
        string played = PlayerProcess.Screen(process, "click » Bỏ qua\nwait 30\nmouse left\nwait 60\nkey E\nwait 10\n");
        // The second E closes the inventory before Escape and the save-and-return click. Waiting
        // for the continue label that names the world holds the script until the menu shows again.
        string menu = PlayerProcess.Screen(process, "key E\nwait 10\nkey Escape\nwait 10\nclick Lưu và về menu chính\nwait 300\n");
        menu += PlayerProcess.WaitFor(process, "[TIẾP TỤC Thu ");
        string continued = PlayerProcess.Screen(process, "click TIẾP TỤC\n") + PlayerProcess.WaitFor(process, "Máu  ");
        var (exit, rest) = PlayerProcess.Finish(process, "wait 10\nkey E\nwait 10\nscreen\n");
        continued += rest;

        Assert.Equal(0, exit);
        Assert.Contains("[Tạo thế giới]", menu);
        Assert.Contains("name=load.adopt", continued);
        // Bag compares the latest inventory panel in each capture, so the bag must survive the
        // round trip through the menu within one process.
        Assert.Equal(StartTests.Bag(played), StartTests.Bag(continued));
        Assert.DoesNotContain("Exception", menu + continued);
    }

    /// <summary>Starts the program and makes a new world from the menu (in <paramref name="mode"/>, if given); returns once its opening shows.</summary>
    internal static Process NewWorldFromTheMenu(PlayerProcess player, string mode = "")
    {
        var process = player.Start();
        // An empty mode clicks no mode button, so the menu's default mode is used.
        PlayerProcess.Screen(process, "wait 5\nclick Tạo thế giới\nwait 5\ntype Thu\nwait 5\n" + (mode.Length > 0 ? "click " + mode + "\nwait 3\n" : "") + "click Tạo và bắt đầu\n");
        // Returns once the opening's skip text is printed; every caller clicks it first.
        PlayerProcess.WaitFor(process, "» Bỏ qua");
        return process;
    }

    [Fact]
    public void CtrlF9TwiceDeletesThePlaytestSaveAndRestartsTheScene()
    {
        using var player = new PlayerProcess();
        const string ready = "IxdeZa offline runtime ready with pack built_in:base.";
        string save = Path.Combine(player.Home, ".config", "unity3d", "IxdeZa", "IxdeZa", "IxdeZa", "Offline", "content-v19");
        using var process = player.Start("--ixdeza-pack=built_in");
        PlayerProcess.WaitFor(process, ready);
        PlayerProcess.Screen(process, "key F4\nwait 60\n");
        // Counted before the reset: F4 must have written at least one *.wn* file somewhere under
        // the save folder.
        int saved = Directory.GetFiles(save, "*.wn*", SearchOption.AllDirectories).Length;
        // The chord has to be pressed twice, and the ready line must print again within the same
        // process.
        string reset = PlayerProcess.Screen(process, "key Ctrl+F9\nwait 10\nkey Ctrl+F9\nwait 5\n") + PlayerProcess.WaitFor(process, ready);
        // GetFiles throws if the folder itself is gone, so the reset must empty the folder without
        // deleting it.
        int left = Directory.GetFiles(save, "*.wn*", SearchOption.AllDirectories).Length;
        var (exit, rest) = PlayerProcess.Finish(process, "");

        Assert.Equal(0, exit);
        Assert.True(saved > 0);
        Assert.Equal(0, left);
        Assert.DoesNotContain("Không thể reset playtest", reset + rest);
        Assert.DoesNotContain("Exception", reset + rest);
    }
}
