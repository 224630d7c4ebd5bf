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
}
