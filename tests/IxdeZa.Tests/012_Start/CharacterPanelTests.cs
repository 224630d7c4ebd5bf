/*
 * Starts the isekai pack with a new offline identity and waits for the "Túi đồ" text before
 * pressing P. The panel's failure log must be absent, and its title and the zero-level progression
 * line must both be printed.
 */
using Xunit;

namespace IxdeZa.Tests.Start;

public sealed class CharacterPanelTests
{
    [Fact]
    public void POpensTheCharacterPanelWithEveryMasteryAtLevelZero()
    {
        using var player = new PlayerProcess();
        using var process = player.Start("--ixdeza-pack=isekai", "--ixdeza-identity-offline=new");
        PlayerProcess.WaitFor(process, "Túi đồ");
        var (exit, output) = PlayerProcess.Finish(process, "key P\nwait 5\nscreen\n");

        Assert.Equal(0, exit);
        Assert.DoesNotContain("character progression panel open failed", output);
        Assert.Contains("[ Bảng trạng thái ]", output);
        Assert.Contains("Kinh nghiệm: 0   Cấp độ: 0   Mốc tiếp theo: 100", output);
    }
}
