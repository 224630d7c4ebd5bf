/*
 * Exercises the earthworks planners and tidy passes on tiny hand-built worlds that are reached
 * only through delegates: ground height lookups, column predicates and cell readers. Plan seats a
 * footprint on a floor height and grades a margin around it, TryChooseFloor picks that floor from
 * known column heights, PlanRoad lays road cells, EarthworksTidy inspects cells after digging, and
 * TerraceFieldPlanner lays out basins. Each test checks exact runs and volumes, so a change to
 * Settings changes the expected numbers.
 */
using IxdeZa.Core.World;
using Xunit;

namespace IxdeZa.Tests.World;

public class EarthworksTests
{
    /// <summary>
    /// With Margin 1, the graded ring around the 2 by 1 footprint below is a 4 by 3 block less the
    /// two footprint columns, which gives the ten margin columns the test counts.
    /// </summary>
    static readonly EarthworksSettings Settings = new() { Margin = 1, SlopeRun = 1, SkyDepth = 8, SoilDepth = 1, MaxCut = 16, UndersideMinDepth = 1, UndersideMaxDepth = 3 };

    [Fact]
    public void PlanSeatsTheFootprintOnItsFloorAndGradesTheMargin()
    {
        // A hill column and a valley column under a 2 by 1 footprint on floor 10, ground 12 around.
        bool Ground(int x, int z, out int y)
        {
            y = x == 0 && z == 0 ? 13 : x == 1 && z == 0 ? 7 : 12;
            return true;
        }
        var plan = EarthworksPlanner.Plan(0, 0, 2, 1, (lx, lz) => true, 10, Ground, Settings, (lx, lz) => true, (lx, lz) => 20);

        // The hill column at ground 13 is cut from 11 up to 13, three voxels, so the floor voxel
        // at 10 is kept.
        Assert.Contains(new EarthworksRun(0, 0, 11, 13, EarthworksMaterial.Cut), plan.Runs);
        // The valley column at ground 7 is filled from 8 up to the floor at 10, three voxels,
        // which is the whole FillVolume.
        Assert.Contains(new EarthworksRun(1, 0, 8, 10, EarthworksMaterial.Fill), plan.Runs);
        // Each of the ten margin columns may stand one above the floor: one voxel is cut and the top resurfaced.
        Assert.Contains(new EarthworksRun(-1, 0, 12, 12, EarthworksMaterial.Air), plan.Runs);
        Assert.Contains(new EarthworksRun(-1, 0, 11, 11, EarthworksMaterial.Surface), plan.Runs);
        // 13 is the hill's three cut voxels plus one voxel from each of the ten margin columns.
        Assert.Equal(13, plan.CutVolume);
        Assert.Equal(3, plan.FillVolume);
        Assert.Equal(2, plan.FootprintColumns);
        Assert.Equal(0, plan.SkyColumns);

        // Unknown ground under the footprint is sky: the column gets an underside, not a fill to the ground.
        bool Island(int x, int z, out int y) { y = 10; return x != 1 || z != 0; }
        var overSky = EarthworksPlanner.Plan(0, 0, 2, 1, (lx, lz) => true, 10, Island, Settings, (lx, lz) => true, (lx, lz) => 20);
        Assert.Equal(1, overSky.SkyColumns);
        // The sky column gets a single Rock voxel at y 10 instead of a fill run.
        Assert.Contains(new EarthworksRun(1, 0, 10, 10, EarthworksMaterial.Rock), overSky.Runs);
    }

    [Fact]
    public void FloorChoiceRefusesAbsurdGround()
    {
        var settings = new EarthworksSettings { AbsurdMeanVolume = 5 };
        // The null column is skipped, so floor 11 costs |10-11| + |12-11| + 0 = 2.
        Assert.True(EarthworksPlanner.TryChooseFloor(new int?[] { 10, 12, null, 11 }, settings, out int floor, out long volume));
        Assert.Equal((11, 2L), (floor, volume));
        // The column at 40 makes floor 11 cost 1 + 1 + 0 + 29 = 31, so the choice is refused, yet
        // the volume is still reported.
        Assert.False(EarthworksPlanner.TryChooseFloor(new int?[] { 10, 12, 11, 40 }, settings, out _, out volume));
        Assert.Equal(31, volume);
        Assert.False(EarthworksPlanner.TryChooseFloor(new int?[] { null }, settings, out _, out volume));
        Assert.Equal(long.MaxValue, volume);
    }

    [Fact]
    public void RoadBridgesTakeNoFillAndKeptOutColumnsAreLeftAlone()
    {
        var cells = new[] { new EarthworksRoadCell(0, 0, 10, false), new EarthworksRoadCell(5, 0, 10, true) };
        bool Ground(int x, int z, out int y) { y = 8; return true; }
        var plan = EarthworksPlanner.PlanRoad(cells, Ground, new EarthworksSettings { Margin = 0, SoilDepth = 1 }, (x, z) => false);
        // Ground 8 under a road at 10 gets one Soil voxel at 9 (SoilDepth 1) and then the Surface
        // at 10, in that order.
        Assert.Equal(new[] { new EarthworksRun(0, 0, 9, 9, EarthworksMaterial.Soil), new EarthworksRun(0, 0, 10, 10, EarthworksMaterial.Surface) }, plan.Runs);
        Assert.Empty(EarthworksPlanner.PlanRoad(cells, Ground, new EarthworksSettings { Margin = 0 }, (x, z) => true).Runs);
    }

    [Fact]
    public void TidyFindsOverCutsAndSmallFloatingGrowth()
    {
        // A flat ground row at y 0 for x 0 to 4, a two-voxel growth at x 1 resting on it, a
        // two-voxel growth at x 3 hanging at y 5 and 6, and a stray ground voxel at (0, 3, 0).
        var world = new Dictionary<(int, int, int), EarthworksCell>();
        for (int x = 0; x < 5; x++) world[(x, 0, 0)] = EarthworksCell.Ground;
        world[(1, 1, 0)] = world[(1, 2, 0)] = EarthworksCell.Growth;
        world[(3, 5, 0)] = world[(3, 6, 0)] = EarthworksCell.Growth;
        world[(0, 3, 0)] = EarthworksCell.Ground;
        EarthworksCell At(int x, int y, int z) => world.TryGetValue((x, y, z), out var cell) ? cell : EarthworksCell.Empty;

        var leftover = new List<EarthworksVoxel>();
        // The cut column at (0, 0) spans y 1 to 4, so the ground voxel left at y 3 is the one
        // over-cut reported.
        EarthworksTidy.FindLeftoverOverCuts(new[] { new EarthworksCutColumn(0, 0, 1, 4) }, At, leftover);
        Assert.Equal(new[] { new EarthworksVoxel(0, 3, 0) }, leftover);

        var grown = new[] { new EarthworksVoxel(1, 1, 0), new EarthworksVoxel(3, 5, 0), new EarthworksVoxel(3, 6, 0) };
        var floating = new List<EarthworksVoxel>();
        EarthworksTidy.FindFloatingGrowth(grown, At, 4, floating);
        Assert.Equal(new[] { new EarthworksVoxel(3, 5, 0), new EarthworksVoxel(3, 6, 0) }, floating.OrderBy(v => v.Y));
        floating.Clear();
        // With a size limit of 1 the floating pair is too large to count as small growth, so
        // nothing is reported.
        EarthworksTidy.FindFloatingGrowth(grown, At, 1, floating);
        Assert.Empty(floating);
    }

    [Fact]
    public void TerraceLayoutPartsBasinsWithBunds()
    {
        int[] basinOf = null!;
        (int, int, int, int)[] basins = null!;
        // Layout fills both ref arrays; cells and basinOf are row-major with width 7, so a cell's
        // index is row * 7 + column.
        var cells = TerraceFieldPlanner.Layout(7, 10, 3, ref basinOf, ref basins);
        // Rows 1-3 make one basin; the last strip, rows 5-8, is too short to split.
        Assert.Equal(new[] { (1, 1, 5, 3), (1, 5, 5, 8) }, basins);
        Assert.Equal(TerraceFieldCell.Bund, cells[4 * 7 + 2]);
        Assert.Equal(TerraceFieldCell.Paddy, cells[6 * 7 + 2]);
        Assert.Equal(1, basinOf[6 * 7 + 2]);
        Assert.Equal(-1, basinOf[0]);
    }
}
