/*
 * Precomputes the integer cell offsets that lie within Radius of a centre cell, sorted nearest
 * first, once when the class is first used.
 */
using System;
using System.Collections.Generic;

namespace IxdeZa.Packs.Isekai.Runtime
{
    public static class IsekaiEarthRend
    {
        public const float Radius = 1.6f;

        private static IReadOnlyList<(int dx, int dy, int dz)> BuildCells()
        {
            var cells = new List<(int dx, int dy, int dz)>();
            // reach is ceil(1.6) = 2, so offsets run from -2 to 2. The test keeps squared
            // distances up to 2.56, which means 0, 1 and 2. That gives the centre, 6 face and 12
            // edge neighbours, 19 cells in all, while the 8 corners at squared distance 3 are left
            // out.
            double reach = Math.Ceiling(Radius);
            for (int a = -(int)reach; a <= reach; a++)
            {
                for (int b = -(int)reach; b <= reach; b++)
                {
                    for (int c = -(int)reach; c <= reach; c++)
                    {
                        if (c * c + a * a + b * b <= Radius * Radius)
                        {
                            cells.Add((c, a, b));
                        }
                    }
                }
            }

            // List.Sort is not stable, so cells at equal distance have no guaranteed order among
            // themselves. Only nearer-before-farther holds.
            cells.Sort((x, y) =>
            {
                int dx = x.dx * x.dx + x.dy * x.dy + x.dz * x.dz;
                int dy = y.dx * y.dx + y.dy * y.dy + y.dz * y.dz;
                return dx.CompareTo(dy);
            });
            return cells.AsReadOnly();
        }

        public static IReadOnlyList<(int dx, int dy, int dz)> Cells { get; } = BuildCells();
    }
}
