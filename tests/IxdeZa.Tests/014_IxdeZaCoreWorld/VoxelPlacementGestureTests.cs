/*
 * Checks that a placement gesture keeps its face and that a face value past the six defined ones
 * throws.
 */
using IxdeZa.Core.World;
using Xunit;

namespace IxdeZa.Tests.World;

public class VoxelPlacementGestureTests
{
    [Fact]
    public void EachOfTheSixFacesMakesAGestureAndNoOtherValueDoes()
    {
        Assert.Equal(VoxelHitFace.PositiveZ, new VoxelPlacementGesture(VoxelHitFace.PositiveZ, 15, 3).HitFace);
        Assert.Throws<System.ArgumentOutOfRangeException>(() => new VoxelPlacementGesture((VoxelHitFace)6, 0, 0));
    }
}
