/*
 * Start tests run as separate program processes: the main menu and quit, a direct new-then-load
 * start for each built-in pack, and a new world made from the menu that is saved, ended and
 * continued. Two runs on one PlayerProcess share its Home, which is how the second run finds the
 * first run's save. Line and Bag pull out the parts of the output that must match between runs.
 */
using System;
using System.Linq;
using Xunit;

namespace IxdeZa.Tests.Start;

public sealed class StartTests
{
    [Fact]
    public void TheStartShowsTheMainMenuAndQuitEndsTheProgram()
    {
        using var player = new PlayerProcess();

        var (exit, output) = player.Run("wait 5\nscreen\nclick Thoát\nwait 5\n");

        Assert.Equal(0, exit);
        foreach (string button in new[] { "TIẾP TỤC", "[Thế giới]", "[Tạo thế giới]", "[Cài đặt]", "[Trợ giúp]", "[Thoát]" })
            Assert.Contains(button, output);
    }

    /// <summary>
    /// Each row pairs a --ixdeza-pack value with the root content key that the ready line names.
    /// </summary>
    [Theory]
    [InlineData("built_in", "built_in:base")]
    [InlineData("survival", "ixdeza:survival")]
    [InlineData("isekai", "isekai:main")]
    public void TheDirectStartMakesANewWorldAndLoadsItAgain(string pack, string root)
    {
        using var player = new PlayerProcess();
        string ready = "IxdeZa offline runtime ready with pack " + root + ".";

        using var make = player.Start("-batchmode", "--ixdeza-pack=" + pack, "--ixdeza-identity-offline=new");
        string first = PlayerProcess.WaitFor(make, ready);
        // The first process is finished before the load run starts, so the two processes never run
        // against the shared Home at once.
        var (made, _) = PlayerProcess.Finish(make, "");
        using var load = player.Start("-batchmode", "--ixdeza-pack=" + pack, "--ixdeza-identity-offline=load");
        string second = PlayerProcess.WaitFor(load, ready);
        var (loaded, _) = PlayerProcess.Finish(load, "");

        Assert.Equal(0, made);
        Assert.Contains(ready, first);
        Assert.Equal(0, loaded);
        // Only the load run is required to print name=load.adopt.
        Assert.Contains("name=load.adopt", second);
        Assert.Contains(ready, second);
    }

    [Fact]
    public void ANewWorldFromTheMenuIsSavedAndContinuedWithItsInventory()
    {
        using var player = new PlayerProcess();
        const string ready = "IxdeZa offline runtime ready with pack isekai:main.";
        string mine = string.Concat(Enumerable.Repeat("mouse left\nwait 60\n", 12));

        using var make = player.Start();
        string first = PlayerProcess.Screen(make, "wait 5\nclick Tạo thế giới\nwait 5\ntype Thu\nwait 5\nclick Tạo và bắt đầu\n") + PlayerProcess.WaitFor(make, ready);
        // The world's buildings rise behind the loading screen as the machine allows; the opening's
        // dialogue comes with the HUD.
        first += PlayerProcess.WaitFor(make, "» Bỏ qua");
        // After mining, E opens the inventory for a screen and closes it again, then F4 is pressed
        // with its screen read, then F6 with a long wait. The first run's output must hold the
        // save message and the exit save line.
        var (made, rest) = PlayerProcess.Finish(make, "click » Bỏ qua\nwait 30\n" + mine +
            "key E\nwait 10\nscreen\nkey E\nwait 10\nkey F4\nwait 120\nscreen\nkey F6\nwait 300\n");
        first += rest;
        using var resume = player.Start();
        // The continue button's label must carry "Thu", the world name typed in the first run.
        string second = PlayerProcess.Screen(resume, "wait 5\n") + PlayerProcess.Screen(resume, "click TIẾP TỤC\n") + PlayerProcess.WaitFor(resume, ready);
        second += PlayerProcess.WaitFor(resume, "Máu  ");
        var (continued, end) = PlayerProcess.Finish(resume, "wait 10\nkey E\nwait 10\nscreen\n");
        second += end;

        Assert.Equal(0, made);
        Assert.Contains(ready, first);
        Assert.Contains("Máu  100 / 100", first);
        Assert.Contains("Đã lưu trò chơi.", first);
        Assert.Contains("[IxdeZa Exit] Save committed", first);
        Assert.Equal(0, continued);
        Assert.Contains("[TIẾP TỤC Thu ", second);
        Assert.Contains("name=load.adopt", second);
        // The same world (its generation seed) and the same bag, as the inventory panel shows it.
        Assert.Equal(Line(first, "IXDEZA_CITADEL_VARIANT"), Line(second, "IXDEZA_CITADEL_VARIANT"));
        Assert.Equal(Bag(first), Bag(second));
    }

    /// <summary>
    /// First throws if the output lacks the line, so a missing variant line also fails the
    /// comparison.
    /// </summary>
    static string Line(string output, string start) => output.Split('\n').First(line => line.StartsWith(start, StringComparison.Ordinal));

    internal static string Bag(string output)
    {
        // LastIndexOf picks the latest inventory panel, so any panel shown earlier in the run is
        // ignored.
        int start = output.LastIndexOf("TÚI ĐỒ", StringComparison.Ordinal);
        Assert.True(start >= 0, "The inventory panel was not shown.");
        // The bag runs from the panel header to the first "Kéo: chuyển" after it. If that text is
        // missing, IndexOf returns -1 and Substring throws.
        return output.Substring(start, output.IndexOf("Kéo: chuyển", start, StringComparison.Ordinal) - start);
    }
}
