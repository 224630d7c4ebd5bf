using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxdeZa.Bootstrap.Vfx
{
    public static partial class VoxelVfxMotionPlanner
    {
        /// <summary>
        /// Pairs a column that slid down as one stack: the free sources of a column (a run of
        /// consecutive layers of one content) with the same number of free endpoints of that column
        /// below them, lowest with lowest, so the blocks keep their order. The cells between the
        /// endpoints and the sources must all hold the content afterwards (the part of the stack
        /// that did not change: it moves too) or all be empty (the stack fell through air). Every
        /// block of the stack moves down by the same shift, at most MaxColumnShift layers; a column
        /// that does not fit is left to the per-cell pairing.
        /// </summary>
        private static void PlanColumns<T>(
            Dictionary<Vector3Int, VoxelVfxChange<T>> endpoints,
            AfterReader<T> after,
            List<VoxelVfxCell<T>> sources,
            List<VoxelVfxCell<T>> targets,
            bool[] sourceUsed,
            bool[] targetUsed,
            List<VoxelVfxMove<T>> moves) where T : IEquatable<T>
        {
            var run = new List<int>();
            var land = new List<int>();
            for (var i = 0; i < sources.Count; i++)
            {
                if (sourceUsed[i])
                {
                    continue;
                }

                // Sorted layer-first, so this column's sources above i come later in the list.
                run.Clear();
                run.Add(i);
                for (var j = i + 1; j < sources.Count; j++)
                {
                    if (!sourceUsed[j] && SameColumn(sources[i], sources[j])
                        && sources[j].Cell.y == sources[run[run.Count - 1]].Cell.y + 1)
                    {
                        run.Add(j);
                    }
                }

                land.Clear();
                for (var j = 0; j < targets.Count && land.Count < run.Count; j++)
                {
                    if (targetUsed[j] || !SameColumn(sources[i], targets[j]) || targets[j].Cell.y >= sources[i].Cell.y)
                    {
                        continue;
                    }

                    // The endpoints must be consecutive too; a break starts the run again.
                    if (land.Count > 0 && targets[j].Cell.y != targets[land[land.Count - 1]].Cell.y + 1)
                    {
                        land.Clear();
                    }

                    land.Add(j);
                }

                if (land.Count != run.Count)
                {
                    continue;
                }

                var top = targets[land[land.Count - 1]].Cell;
                var bottom = sources[i].Cell;
                // A stack farther above its landing than any fall is not one move.
                if (bottom.y - top.y - 1 > MaxFallCells)
                {
                    continue;
                }

                var solid = 0;
                var empty = 0;
                for (var y = top.y + 1; y < bottom.y; y++)
                {
                    var cell = new Vector3Int(bottom.x, y, bottom.z);
                    bool holds;
                    T content = default;
                    if (endpoints.TryGetValue(cell, out var change))
                    {
                        holds = change.HasAfter;
                        content = change.After;
                    }
                    else
                    {
                        holds = after != null && after(cell, out content);
                    }

                    if (holds && content.Equals(sources[i].Content))
                    {
                        solid++;
                    }
                    else if (!holds)
                    {
                        empty++;
                    }
                }

                var between = bottom.y - top.y - 1;
                if (solid != between && empty != between)
                {
                    continue;
                }

                var shift = bottom.y - targets[land[0]].Cell.y - solid;
                if (shift <= 0 || shift > MaxColumnShift)
                {
                    continue;
                }

                // The unchanged part of the stack moves down with it, lowest first.
                for (var y = top.y + 1; y < bottom.y && solid > 0; y++)
                {
                    moves?.Add(new VoxelVfxMove<T>(new Vector3Int(bottom.x, y, bottom.z),
                        new Vector3Int(bottom.x, y - shift, bottom.z), sources[i].Content));
                }

                for (var k = 0; k < run.Count; k++)
                {
                    sourceUsed[run[k]] = true;
                    targetUsed[land[k]] = true;
                    moves?.Add(new VoxelVfxMove<T>(sources[run[k]].Cell,
                        sources[run[k]].Cell + Vector3Int.down * shift, sources[i].Content));
                }
            }
        }
    }
}
