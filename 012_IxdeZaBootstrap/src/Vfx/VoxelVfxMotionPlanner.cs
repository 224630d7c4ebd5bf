// Turns the changed cells of a committed voxel transaction into same-type moves.
//
// A cell whose content changed contributes a source (what it held before) and/or an
// endpoint (what it holds after). Sources are paired with endpoints of the same content,
// first by column, then by the cheapest nearby endpoint. Anything not paired is a
// leftover and falls back to the caller's remove/add path.
//
// Pure and static so it is unit-testable without a world, a scene or a renderer.

using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxdeZa.Bootstrap.Vfx
{
    /// <summary>
    /// One changed cell from a committed transaction.
    /// </summary>
    public readonly struct VoxelVfxChange<T> where T : IEquatable<T>
    {
        /// <summary>
        /// Before is read only when HadBefore is true, and After only when HasAfter is true. Plan
        /// ignores the other value.
        /// </summary>
        public VoxelVfxChange(Vector3Int cell, bool hadBefore, T before, bool hasAfter, T after)
        {
            Cell = cell;
            HadBefore = hadBefore;
            Before = before;
            HasAfter = hasAfter;
            After = after;
        }

        public Vector3Int Cell { get; }
        public bool HadBefore { get; }
        public T Before { get; }
        public bool HasAfter { get; }
        public T After { get; }
    }

    /// <summary>
    /// One same-type move from a source cell to an endpoint cell.
    /// </summary>
    public readonly struct VoxelVfxMove<T> where T : IEquatable<T>
    {
        public VoxelVfxMove(Vector3Int from, Vector3Int to, T content)
        {
            From = from;
            To = to;
            Content = content;
        }

        public Vector3Int From { get; }
        public Vector3Int To { get; }
        public T Content { get; }
    }

    /// <summary>
    /// A cell together with the content it held or holds.
    /// </summary>
    public readonly struct VoxelVfxCell<T> where T : IEquatable<T>
    {
        public VoxelVfxCell(Vector3Int cell, T content)
        {
            Cell = cell;
            Content = content;
        }

        public Vector3Int Cell { get; }
        public T Content { get; }
    }

    public static partial class VoxelVfxMotionPlanner
    {
        /// <summary>The content the world holds at a cell.</summary>
        public delegate bool AfterReader<T>(Vector3Int cell, out T content) where T : IEquatable<T>;

        /// <summary>Largest layer descent a move may be credited with.</summary>
        public const int MaxFallCells = 64;

        public const int MaxColumnShift = 16;

        /// <summary>
        /// <paramref name="removed"/> and <paramref name="added"/> receive the changes that
        /// found no same-type partner - the caller's remove/add fallback.
        /// </summary>
        public static void Plan<T>(
            IReadOnlyList<VoxelVfxChange<T>> changes,
            AfterReader<T> after,
            List<VoxelVfxMove<T>> moves,
            List<VoxelVfxCell<T>> removed,
            List<VoxelVfxCell<T>> added) where T : IEquatable<T>
        {
            // With no changes, nothing is added. Plan only ever appends to the output lists and
            // never clears them, so reused lists keep what they held.
            if (changes == null)
            {
                return;
            }

            // Keyed by cell, so a cell listed twice keeps its last change here. Both entries still
            // add their source and endpoint to the leftover lists.
            var endpoints = new Dictionary<Vector3Int, VoxelVfxChange<T>>();
            var leftoverSources = new List<VoxelVfxCell<T>>();
            var leftoverEndpoints = new List<VoxelVfxCell<T>>();

            foreach (var change in changes)
            {
                // A cell whose content did not change is skipped.
                if (change.HadBefore && change.HasAfter && change.Before.Equals(change.After))
                {
                    continue;
                }

                endpoints[change.Cell] = change;

                if (change.HadBefore)
                {
                    leftoverSources.Add(new VoxelVfxCell<T>(change.Cell, change.Before));
                }

                if (change.HasAfter)
                {
                    leftoverEndpoints.Add(new VoxelVfxCell<T>(change.Cell, change.After));
                }
            }

            // Sources and endpoints are both sorted layer-first, bottom to top.
            Sort(leftoverSources);
            Sort(leftoverEndpoints);

            // Indexed in sorted order, so both sorts must run before these flags are set by either
            // pairing pass.
            var sourceUsed = new bool[leftoverSources.Count];
            var endpointUsed = new bool[leftoverEndpoints.Count];

            // Column pairing runs first; what it leaves is paired per cell below.
            PlanColumns(endpoints, after, leftoverSources, leftoverEndpoints, sourceUsed, endpointUsed, moves);

            // Sources go bottom-up and each greedily takes its cheapest free endpoint. A lower
            // source gets first pick, and a choice is never revisited.
            for (var i = 0; i < leftoverSources.Count; i++)
            {
                if (sourceUsed[i])
                {
                    continue;
                }

                var source = leftoverSources[i];
                var bestScore = int.MaxValue;
                var bestEndpoint = -1;

                for (var j = 0; j < leftoverEndpoints.Count; j++)
                {
                    if (endpointUsed[j])
                    {
                        continue;
                    }

                    if (!leftoverEndpoints[j].Content.Equals(source.Content))
                    {
                        continue;
                    }

                    // Only an endpoint at most one cell away sideways and not above the
                    // source is a candidate; the lowest score wins.
                    if (!TryScore(source.Cell, leftoverEndpoints[j].Cell, out var score))
                    {
                        continue;
                    }

                    // Strict less-than keeps the first of equal scores in sorted order: lowest
                    // layer, then x, then z.
                    if (score < bestScore)
                    {
                        bestScore = score;
                        bestEndpoint = j;
                    }
                }

                // A source with no candidate becomes a removal. Any output list may be null, and
                // its results are then dropped.
                if (bestEndpoint < 0)
                {
                    removed?.Add(source);
                    continue;
                }

                // The source flag is not set because this loop never revisits index i.
                endpointUsed[bestEndpoint] = true;
                moves?.Add(new VoxelVfxMove<T>(source.Cell, leftoverEndpoints[bestEndpoint].Cell, source.Content));
            }

            // Leftover endpoints with no partner.
            for (var i = 0; i < leftoverEndpoints.Count; i++)
            {
                if (!endpointUsed[i])
                {
                    added?.Add(leftoverEndpoints[i]);
                }
            }
        }

        /// <summary>
        /// Example from (0,10,0): to (0,7,0) scores 3, to (1,7,0) scores 8 + 3 = 11, and to
        /// (1,10,1) scores 16. A straight drop of 10 (score 10) loses to one flat sideways step
        /// (score 8).
        /// </summary>
        public static bool TryScore(Vector3Int from, Vector3Int to, out int score)
        {
            var dx = Math.Abs(to.x - from.x);
            var dz = Math.Abs(to.z - from.z);
            var dy = to.y - from.y;

            score = 0;
            // Rejected: more than one cell on x or z, any rise, a drop beyond MaxFallCells, or the
            // same cell.
            if (dx > 1 || dz > 1 || dy > 0 || -dy > MaxFallCells || (dx == 0 && dz == 0 && dy == 0))
            {
                return false;
            }

            // A sideways step costs more than a layer of descent.
            score = (dx + dz) * 8 - dy;
            return true;
        }

        private static bool SameColumn<T>(VoxelVfxCell<T> a, VoxelVfxCell<T> b) where T : IEquatable<T>
        {
            // Layer is ignored: equal x, z and content count as the same column at any height.
            return a.Cell.x == b.Cell.x && a.Cell.z == b.Cell.z && a.Content.Equals(b.Content);
        }

        /// <summary>Layer-first ordering: bottom of stack to top of stack.</summary>
        private static void Sort<T>(List<VoxelVfxCell<T>> cells) where T : IEquatable<T>
        {
            // Cells tie only when x, y and z are all equal, which needs a duplicate cell.
            // List.Sort is unstable, so duplicates come out in no fixed order.
            cells.Sort((a, b) =>
            {
                var byY = a.Cell.y.CompareTo(b.Cell.y);
                if (byY != 0)
                {
                    return byY;
                }

                var byX = a.Cell.x.CompareTo(b.Cell.x);
                return byX != 0 ? byX : a.Cell.z.CompareTo(b.Cell.z);
            });
        }
    }
}
