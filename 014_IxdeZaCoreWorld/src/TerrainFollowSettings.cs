namespace IxdeZa.Core.World;

/// <summary>
/// Tuning for TerrainFollowPlanner. Heights and distances are in whole voxels or columns.
/// </summary>
public sealed class TerrainFollowSettings
{
    /// <summary>How far above the ground a kernel top must reach to count as building.</summary>
    public int BuildingHeight { get; set; } = 4;
    /// <summary>Fewest tall columns a kept building has.</summary>
    public int BuildingColumns { get; set; } = 9;
    /// <summary>Shortest side of a kept building's bounding box.</summary>
    public int BuildingSide { get; set; } = 3;
    /// <summary>Padding around kept buildings.</summary>
    public int Apron { get; set; } = 1;
    /// <summary>Half side of the square kept flat around each anchor.</summary>
    public int AnchorRadius { get; set; } = 2;
    /// <summary>Columns per one-voxel step of slope.</summary>
    public int SlopeRun { get; set; } = 2;
    public int MaxRise { get; set; } = 8;
    public int MaxDrop { get; set; } = 8;
}
