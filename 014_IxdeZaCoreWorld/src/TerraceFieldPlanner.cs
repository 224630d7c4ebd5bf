using System;

namespace IxdeZa.Core.World;

/// <summary>Lays a field out as basins ringed and parted by bunds.</summary>
public static class TerraceFieldPlanner
{
    /// <summary>
    /// Cells are row by row along X. A bund rings the field, and the inside is cut along Z into
    /// basins of <paramref name="basinWidth"/> rows parted by one bund row; a last strip too short
    /// for a basin of its own joins the basin before it. <paramref name="basinOf"/> gets each cell's
    /// basin (-1 on a bund) and <paramref name="basins"/> each basin's inclusive X0, Z0, X1, Z1.
    /// </summary>
    public static TerraceFieldCell[] Layout(int width, int depth, int basinWidth, ref int[] basinOf, ref (int X0, int Z0, int X1, int Z1)[] basins)
    {
        if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (depth <= 0) throw new ArgumentOutOfRangeException(nameof(depth));
        if (basinWidth <= 0) throw new ArgumentOutOfRangeException(nameof(basinWidth));
        var cells = new TerraceFieldCell[width * depth];
        if (basinOf is null || basinOf.Length != cells.Length) basinOf = new int[cells.Length];
        Array.Fill(basinOf, -1);
        var found = new System.Collections.Generic.List<(int X0, int Z0, int X1, int Z1)>();
        int lastRow = depth - 2;
        if (width >= 3)
            for (int z0 = 1; z0 <= lastRow;)
            {
                int z1 = Math.Min(z0 + basinWidth - 1, lastRow);
                // A strip of one row after the next bund is no basin: it joins this one.
                if (lastRow - z1 == 1) z1 = lastRow;
                for (int z = z0; z <= z1; z++)
                    for (int x = 1; x <= width - 2; x++)
                    {
                        cells[z * width + x] = TerraceFieldCell.Crop;
                        basinOf[z * width + x] = found.Count;
                    }
                found.Add((1, z0, width - 2, z1));
                z0 = z1 + 2;
            }
        basins = found.ToArray();
        return cells;
    }
}
