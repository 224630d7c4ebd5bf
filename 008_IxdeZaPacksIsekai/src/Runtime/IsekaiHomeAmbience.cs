/*
 * Sets out a fixed farm layout in x/z columns around the home: inner crop plots, a mirrored grid
 * of outer rice fields, haystack positions and hen yards. Plot bounds include both ends. Plots,
 * Haystacks and HenYards return a new array on each call, and OuterFields builds a new list each
 * time.
 */
using System.Collections.Generic;

namespace IxdeZa.Packs.Isekai.Runtime;

public static class IsekaiHomeAmbience
{
    /// <summary>
    /// A rectangle of columns from X0 to X1 and Z0 to Z1, with both ends included, as IsPlotColumn
    /// tests.
    /// </summary>
    public readonly struct Plot
    {
        public Plot(int x0, int z0, int x1, int z1, Crop crop)
        {
            X0 = x0;
            Z0 = z0;
            X1 = x1;
            Z1 = z1;
            Crop = crop;
        }

        public int X0 { get; }

        public int Z0 { get; }

        public int X1 { get; }

        public int Z1 { get; }

        public Crop Crop { get; }
    }

    public enum Crop
    {
        Rice,
        Greens,
        Maize,

        // The field presenter's names: maize stands as corn stalks, greens as low carrot crowns.
        Corn = Maize,
        Carrot = Greens
    }

    public const int FieldBasinWidth = 5;

    public const int OuterFieldBasinWidth = 8;

    public const int OuterFieldWidth = 19;

    public const int OuterFieldDepth = 23;

    public const int OuterFieldGap = 2;

    public const int OuterFieldColumns = 3;

    public const int OuterFieldRows = 3;

    public const int OuterFieldNearX = 90;

    public const int OuterFieldSouthZ = -96;

    public const float FlockHeight = 26f;

    public const int FlockSize = 6;

    public static IReadOnlyList<Plot> Plots()
    {
        return new Plot[6]
        {
            new Plot(-30, -66, -5, -60, Crop.Rice),
            new Plot(5, -66, 30, -60, Crop.Rice),
            new Plot(-30, -57, -16, -53, Crop.Greens),
            new Plot(-13, -57, -5, -53, Crop.Maize),
            new Plot(5, -57, 14, -53, Crop.Greens),
            new Plot(17, -57, 30, -53, Crop.Maize)
        };
    }

    /// <summary>
    /// Builds 18 plots, a 3×3 grid on each side. The column stride is 21 (width 19 plus gap 2) and
    /// the row stride is 25 (depth 23 plus gap 2). On the east side a field starts at x0 = 90 +
    /// 21·col; on the west side it is mirrored to span -x0-18 to -x0, so column 1 covers 111..129
    /// and -129..-111. Rows start at z = -96, -71 and -46. The loops use literal numbers equal to
    /// the constants, so changing a constant alone does not move the fields.
    /// </summary>
    public static IReadOnlyList<Plot> OuterFields()
    {
        List<Plot> result = new List<Plot>(OuterFieldColumns * OuterFieldRows * 2);
        foreach (int side in new int[2] { -1, 1 })
        {
            for (int row = 0; row < 3; row++)
            {
                for (int col = 0; col < 3; col++)
                {
                    int x0 = 90 + col * 21;
                    int x = ((side > 0) ? x0 : (-x0 - 19 + 1));
                    int z = -96 + row * 25;
                    result.Add(new Plot(x, z, x + 19 - 1, z + 23 - 1, Crop.Rice));
                }
            }
        }

        return result;
    }

    public static IReadOnlyList<(float X, float Z)> Haystacks()
    {
        return new(float, float)[4]
        {
            (X: -33.5f, Z: -63.5f),
            (X: 33.5f, Z: -62.5f),
            (X: -34f, Z: -55f),
            (X: 34.5f, Z: -55.5f)
        };
    }

    public static IReadOnlyList<(float X, float Z, float Radius, int Points)> HenYards()
    {
        return new(float, float, float, int)[3]
        {
            (X: -8f, Z: 3.5f, Radius: 5f, Points: 3),
            (X: -40f, Z: -48.5f, Radius: 4f, Points: 3),
            (X: 40f, Z: -48.5f, Radius: 4f, Points: 2)
        };
    }

    /// <summary>
    /// Checks only the six inner Plots, not OuterFields, and builds that array again on every call.
    /// Edge columns count as inside the plot.
    /// </summary>
    public static bool IsPlotColumn(int x, int z)
    {
        foreach (Plot item in (IEnumerable<Plot>)Plots())
        {
            if (x >= item.X0 && x <= item.X1 && z >= item.Z0 && z <= item.Z1)
            {
                return true;
            }
        }

        return false;
    }
}
