using Xunit;

namespace IxdeZa.Tests.Start;

/// <summary>One click of the mouse acts once from the start: the voxel click and the item use's press both come on its release.</summary>
public sealed class OneClickTests
{
    [Fact]
    public void ADoorOpenedByOneRightClickStaysOpenAndTheNextClickClosesIt()
    {
        using var player = new PlayerProcess();
        using var game = IsekaiHomeJobsTests.CreativeWorldWith(player, "Cửa gỗ trái");
        // From the bed to the front wall, turned round, a door placed on the floor before the player.
        string placed = PlayerProcess.Aim(game, "key E\nwait 5\nhold W 60\nlook 1800 0\nlook 0 -250\nmouse right\nwait 10\naim\n");
        string opened = PlayerProcess.Aim(game, "mouse right\nwait 30\naim\n");
        string closed = PlayerProcess.Aim(game, "mouse right\nwait 30\naim\n");
        PlayerProcess.Finish(game, "");

        Assert.EndsWith("_door_voxeldoorleft", placed);
        Assert.Equal(placed.Replace(" built_in_", " IxdeZa_Door_open_built_in_"), opened);
        Assert.Equal(placed, closed);
    }
}
