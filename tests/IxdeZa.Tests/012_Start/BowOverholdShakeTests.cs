using Xunit;

namespace IxdeZa.Tests.Start;

public sealed class BowOverholdShakeTests
{
    // Held 5 s, the bow stands some 4 s at full draw, past the 3 s it stays steady, so the arrow shakes.
    [Fact]
    public void ABowHeldLongPastFullDrawShakesTheArrow()
    {
        using var player = new PlayerProcess();
        using var game = IsekaiHomeJobsTests.CreativeWorldWith(player, "Cung gỗ");
        var (exit, output) = PlayerProcess.Finish(game, "key E\nwait 5\nkey 1\nwait 5\nmousedown left\nwait 300\nmouseup left\nwait 10\n");

        Assert.Equal(0, exit);
        Assert.Matches(@"IXDEZA_BOW_LOOSE draw=1\.00 speed=\S+ shake=[1-9]", output);
    }
}
