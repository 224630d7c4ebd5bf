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
    [InlineData("built_in", "built_in:base")]
    [InlineData("survival", "ixdeza:survival")]
    public void TheDirectStartMakesANewWorldAndLoadsItAgain(string pack, string root)
    {
        using var player = new PlayerProcess();

        var (made, first) = player.Run("wait 300\n", "-batchmode", "--ixdeza-pack=" + pack, "--ixdeza-identity-offline=new");
        var (loaded, second) = player.Run("wait 300\n", "-batchmode", "--ixdeza-pack=" + pack, "--ixdeza-identity-offline=load");

        Assert.Equal(0, made);
        Assert.Contains("IxdeZa offline runtime ready with pack " + root + ".", first);
        Assert.Equal(0, loaded);
        Assert.Contains("name=load.adopt", second);
        Assert.Contains("IxdeZa offline runtime ready with pack " + root + ".", second);
    }
}
