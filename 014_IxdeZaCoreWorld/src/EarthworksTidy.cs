/*
 * Two read-only scans over world cells, each reading cells through an EarthworksCellAt callback
 * and appending what it finds to a list the caller owns. FindLeftoverOverCuts walks every Y from
 * FromY to ToY, both ends included, in each cut column and reports cells that are still Ground or
 * Growth. FindFloatingGrowth flood-fills face-joined Growth out from each seed and reports whole
 * groups that touch no Ground or Fixed cell and are small enough. Neither method clears the output
 * list, so new finds are added after whatever it already holds.
 */
using System;
using System.Collections.Generic;

namespace IxdeZa.Core.World
{
    /// <summary>Finds what a finished earthworks job should still clear.</summary>
    public static class EarthworksTidy
    {
        /// <summary>Ground and growth left standing inside the spans a cut meant to leave empty.</summary>
        public static void FindLeftoverOverCuts(IReadOnlyList<EarthworksCutColumn> columns, EarthworksCellAt at, List<EarthworksVoxel> into)
        {
            // All three arguments are checked before any cell is read, so a null throws before
            // into changes.
            if (columns is null) throw new ArgumentNullException(nameof(columns));
            if (at is null) throw new ArgumentNullException(nameof(at));
            if (into is null) throw new ArgumentNullException(nameof(into));
            // found lasts only for this call: overlapping columns report a cell once, but a cell
            // already in into from an earlier call is added again.
            var found = new HashSet<EarthworksVoxel>();
            // A column whose FromY is above ToY reads nothing; FromY 3 to ToY 5 reads three cells.
            foreach (var column in columns)
                for (int y = column.FromY; y <= column.ToY; y++)
                {
                    var cell = at(column.X, y, column.Z);
                    // HashSet.Add returns false for a repeat, so the short-circuit keeps
                    // duplicates out; only Ground and Growth are ever reported.
                    if ((cell == EarthworksCell.Ground || cell == EarthworksCell.Growth)
                        && found.Add(new EarthworksVoxel(column.X, y, column.Z)))
                        into.Add(new EarthworksVoxel(column.X, y, column.Z));
                }
        }

        /// <summary>
        /// Groups of growth, joined face to face, that touch no ground and no fixed cell and hold at most
        /// <paramref name="largestFloatingGroup"/> cells. Larger groups are left standing.
        /// </summary>
        public static void FindFloatingGrowth(IReadOnlyList<EarthworksVoxel> grown, EarthworksCellAt at, int largestFloatingGroup,
            List<EarthworksVoxel> into)
        {
            if (grown is null) throw new ArgumentNullException(nameof(grown));
            if (at is null) throw new ArgumentNullException(nameof(at));
            if (into is null) throw new ArgumentNullException(nameof(into));
            // seen is shared by all seeds, so a group already walked from one seed is skipped when
            // a later seed lies inside it.
            var seen = new HashSet<EarthworksVoxel>();
            var group = new List<EarthworksVoxel>();
            var queue = new Queue<EarthworksVoxel>();
            foreach (var seed in grown)
            {
                if (seen.Contains(seed) || at(seed.X, seed.Y, seed.Z) != EarthworksCell.Growth) continue;
                group.Clear();
                seen.Add(seed);
                queue.Enqueue(seed);
                // Finding support does not stop the walk: the group is still drained so that all
                // its cells land in seen.
                bool supported = false;
                while (queue.Count > 0)
                {
                    var cell = queue.Dequeue();
                    group.Add(cell);
                    for (int face = 0; face < 6; face++)
                    {
                        // Faces 0 and 1 step X, 2 and 3 step Y, 4 and 5 step Z, each by -1 and
                        // then +1.
                        var next = new EarthworksVoxel(
                            cell.X + (face == 0 ? -1 : face == 1 ? 1 : 0),
                            cell.Y + (face == 2 ? -1 : face == 3 ? 1 : 0),
                            cell.Z + (face == 4 ? -1 : face == 5 ? 1 : 0));
                        var kind = at(next.X, next.Y, next.Z);
                        // One Ground or Fixed neighbour of any cell marks the whole group as
                        // supported.
                        if (kind == EarthworksCell.Ground || kind == EarthworksCell.Fixed) supported = true;
                        else if (kind == EarthworksCell.Growth && seen.Add(next)) queue.Enqueue(next);
                    }
                }
                // With a limit of 0 or less nothing is reported; with a limit of 3, an unsupported
                // group of 4 cells stays.
                if (!supported && group.Count <= largestFloatingGroup) into.AddRange(group);
            }
        }
    }
}
