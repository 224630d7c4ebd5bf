namespace IxdeZa.Core.World;

/// <summary>
/// Tuning for a terraced field: basin rows, the largest level step between neighbouring basins,
/// flat columns kept at a basin's edge, and how far a bund stands above its basin.
/// </summary>
public sealed class TerraceFieldSettings
{
    public int BasinWidth { get; set; } = 5;
    public int MaxStep { get; set; } = 2;
    public int FlatSpan { get; set; } = 2;
    public int BundRise { get; set; } = 1;
}
