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

    [Theory]
    [InlineData("built_in", "built_in:base", 300)]
    [InlineData("survival", "ixdeza:survival", 300)]
    [InlineData("isekai", "isekai:main", 6000)] // the Isekai start waits for its landmark (village, routes) to be built
    public void TheDirectStartMakesANewWorldAndLoadsItAgain(string pack, string root, int frames)
    {
        using var player = new PlayerProcess();

        var (made, first) = player.Run("wait " + frames + "\n", "-batchmode", "--ixdeza-pack=" + pack, "--ixdeza-identity-offline=new");
        var (loaded, second) = player.Run("wait " + frames + "\n", "-batchmode", "--ixdeza-pack=" + pack, "--ixdeza-identity-offline=load");

        Assert.Equal(0, made);
        Assert.Contains("IxdeZa offline runtime ready with pack " + root + ".", first);
        Assert.Equal(0, loaded);
        Assert.Contains("name=load.adopt", second);
        Assert.Contains("IxdeZa offline runtime ready with pack " + root + ".", second);
    }

    [Fact]
    public void ANewWorldFromTheMenuIsSavedAndContinuedWithItsInventory()
    {
        using var player = new PlayerProcess();
        string mine = string.Concat(Enumerable.Repeat("mouse left\nwait 60\n", 12));

        var (made, first) = player.Run("wait 5\nclick Tạo thế giới\nwait 5\ntype Thu\nclick Tạo và bắt đầu\nwait 6000\n" +
            "click » Bỏ qua\nwait 30\n" + mine + "key E\nwait 10\nscreen\nkey E\nwait 10\nkey F4\nwait 120\nscreen\nkey F6\nwait 300\n");
        var (continued, second) = player.Run("wait 5\nscreen\nclick TIẾP TỤC\nwait 6000\nkey E\nwait 10\nscreen\n");

        Assert.Equal(0, made);
        Assert.Contains("IxdeZa offline runtime ready with pack isekai:main.", first);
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

    static string Line(string output, string start) => output.Split('\n').First(line => line.StartsWith(start, StringComparison.Ordinal));

    static string Bag(string output)
    {
        int start = output.LastIndexOf("TÚI ĐỒ", StringComparison.Ordinal);
        Assert.True(start >= 0, "The inventory panel was not shown.");
        return output.Substring(start, output.IndexOf("Kéo: chuyển", start, StringComparison.Ordinal) - start);
    }
}
