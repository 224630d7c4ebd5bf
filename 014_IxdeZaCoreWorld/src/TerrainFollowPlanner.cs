using System;
using System.Collections.Generic;

namespace IxdeZa.Core.World;

/// <summary>Foundry height planning: floor columns past the building limit, slope everything else (spec15.08.009).</summary>
public static class TerrainFollowPlanner
{
    /// <summary>
    /// Distance marker for a column no march has reached yet. Tests use &gt;=, so any larger value
    /// also counts as unreached.
    /// </summary>
    const int MarchUnknown = 536870911;
    /// <summary>
    /// Step allowance used when no flat column or no other member was reached. Only MaxRise and
    /// MaxDrop then bound the lift.
    /// </summary>
    const int MarchFar = 268435455;

    /// <summary>Columns the floor keeps flat: kernel tops at least BuildingHeight above the ground, found as
    /// taller-than-the-floor components of at least BuildingColumns columns and a BuildingSide square (so trees and a
    /// climbable ridge slope), padded by Apron so the tallest members stay inside the floor.</summary>
    /// <param name="anchors">Columns kept in the flat sheet whatever their height, with AnchorRadius around each.
    /// Null = none.</param>
    public static bool[] FindLevelColumns(int sizeX, int sizeZ, int[] tops, int groundLocalY, IReadOnlyList<(int X, int Z)>? anchors, TerrainFollowSettings? settings)
    {
        if (sizeX <= 0 || sizeZ <= 0) throw new ArgumentOutOfRangeException(nameof(sizeX));
        if (tops is null || tops.Length != sizeX * sizeZ) throw new ArgumentException("One top a column.", nameof(tops));
        settings ??= new TerrainFollowSettings();
        int count = sizeX * sizeZ;
        var tall = new bool[count];
        // Example: ground 10 and BuildingHeight 4 make a top of 14 tall and a top of 13 not.
        for (int i = 0; i < count; i++) tall[i] = tops[i] >= groundLocalY + settings.BuildingHeight;
        var work = new bool[count];
        var seen = new bool[count];
        var stack = new Stack<int>();
        // A cell is marked seen when it is pushed, so each tall cell enters the stack only once.
        void Visit(int cell) { if (tall[cell] && !seen[cell]) { seen[cell] = true; stack.Push(cell); } }
        var component = new List<int>();
        for (int start = 0; start < count; start++)
        {
            if (!tall[start] || seen[start]) continue;
            component.Clear();
            seen[start] = true; stack.Push(start);
            int minX = int.MaxValue, maxX = int.MinValue, minZ = int.MaxValue, maxZ = int.MinValue;
            while (stack.Count > 0)
            {
                int cell = stack.Pop(); component.Add(cell);
                int x = cell % sizeX, z = cell / sizeX;
                if (x < minX) minX = x; if (x > maxX) maxX = x;
                if (z < minZ) minZ = z; if (z > maxZ) maxZ = z;
                // Four-way fill, so tall columns that touch only at a corner fall into separate
                // components.
                if (x > 0) Visit(cell - 1);
                if (x < sizeX - 1) Visit(cell + 1);
                if (z > 0) Visit(cell - sizeX);
                if (z < sizeZ - 1) Visit(cell + sizeX);
            }
            // This is the shorter side of the component's bounding box: cells spanning x 3..7 and
            // z 2..4 give min(4, 2) + 1 = 3. Gaps inside the box are not checked.
            int side = Math.Min(maxX - minX, maxZ - minZ) + 1;
            if (component.Count < settings.BuildingColumns || side < settings.BuildingSide) continue;
            foreach (int cell in component) work[cell] = true;   // a building stands whole or not at all
        }
        // Anchor squares are clipped to the grid, so an anchor may lie partly or wholly outside
        // it. A negative AnchorRadius marks nothing.
        if (anchors is not null)
            foreach (var (ax, az) in anchors)
            {
                // a square, not a cell
                for (int z = az - settings.AnchorRadius; z <= az + settings.AnchorRadius; z++)
                    for (int x = ax - settings.AnchorRadius; x <= ax + settings.AnchorRadius; x++)
                        if (x >= 0 && z >= 0 && x < sizeX && z < sizeZ) work[z * sizeX + x] = true;
            }
        int apron = settings.Apron;
        if (apron <= 0) return work;
        // Padding reads work and writes to a copy, so padded cells never seed more padding. An
        // Apron of 2 turns one cell into a 5 by 5 block, clipped at the edges.
        var result = (bool[])work.Clone();
        int radius = apron;
        for (int z = 0; z < sizeZ; z++)
            for (int x = 0; x < sizeX; x++)
                if (work[z * sizeX + x])
                    for (int dz = -radius; dz <= radius; dz++)
                        for (int dx = -radius; dx <= radius; dx++)
                        {
                            int nx = x + dx, nz = z + dz;
                            if (nx >= 0 && nz >= 0 && nx < sizeX && nz < sizeZ) result[nz * sizeX + nx] = true;
                        }
        return result;
    }

    /// <summary>Whole-voxel lift per column: flat columns keep their own lift (levelLift, 0 without it); the others
    /// follow the land, capped by MaxRise and MaxDrop and by one step per SlopeRun columns from the nearest flat
    /// column's lift, then relaxed from above and below.</summary>
    /// <param name="land">Land height per column relative to the floor (positive = above); null where unknown.</param>
    public static int[] PlanOffsets(int sizeX, int sizeZ, bool[] level, int?[] land, TerrainFollowSettings settings) => PlanOffsets(sizeX, sizeZ, level, land, settings, null);
    public static int[] PlanOffsets(int sizeX, int sizeZ, bool[] level, int?[] land, TerrainFollowSettings settings, int[]? levelLift)
    {
        if (sizeX <= 0 || sizeZ <= 0) throw new ArgumentOutOfRangeException(nameof(sizeX));
        int count = sizeX * sizeZ;
        if (level is null || level.Length != count) throw new ArgumentException("One flag a column.", nameof(level));
        if (land is null || land.Length != count) throw new ArgumentException("One height a column.", nameof(land));
        settings ??= new TerrainFollowSettings();
        // SlopeRun is held at 1 or more so the division below cannot hit zero. A negative MaxRise
        // or MaxDrop counts as 0.
        int run = Math.Max(1, settings.SlopeRun), rise = Math.Max(0, settings.MaxRise), drop = Math.Max(0, settings.MaxDrop);
        if (levelLift is not null && levelLift.Length != count) throw new ArgumentException("One lift a column.", nameof(levelLift));
        // Each column takes the lift of its nearest flat column. A Chebyshev sweep, because the relax below
        // chamfers diagonals too.
        int[] nearest = NearestLevel(sizeX, sizeZ, level, levelLift, out int[] source);
        var layer = new int[count];
        for (int index = 0; index < count; index++)
        {
            if (level[index]) { layer[index] = source[index]; continue; }
            // Unknown land copies the nearest flat column's lift, or 0 when the grid has no flat
            // column.
            if (land[index] is not int up) { layer[index] = nearest[index] >= MarchUnknown ? 0 : source[index]; continue; }
            // Integer division: a distance of 7 with SlopeRun 3 allows 2 steps.
            int step = nearest[index] >= MarchUnknown ? MarchFar : nearest[index] / run;
            int cap = Math.Min(rise, source[index] + step);
            // Keeps the lift within source ± step and within -MaxDrop..MaxRise. The rise bound is
            // tested first, so it wins when the bounds cross. Example: source 2, step 1, MaxRise 5
            // and MaxDrop 4 give the band 1..3, so land -3 becomes 1 and land 6 becomes 3.
            int delta = up > cap ? cap : up < -Math.Min(drop, step - source[index]) ? -Math.Min(drop, step - source[index]) : up;
            layer[index] = delta;
        }
        // Relax the layer from below and from above, then take the floored middle: one whole-voxel lift per column.
        var first = (int[])layer.Clone();
        // Lowers every column to at most one above each of its eight neighbours.
        Chamfer(first, sizeX, sizeZ, +1, Math.Min);
        var second = (int[])layer.Clone();
        // Raises every column to at least one below each neighbour.
        Chamfer(second, sizeX, sizeZ, -1, Math.Max);
        var offsets = new int[count];
        // Flat columns ignore the relax and keep their given lift. Example for the others: 3 and 4
        // give 3, and -3 and -4 give -4.
        for (int index = 0; index < count; index++) offsets[index] = level[index] ? levelLift?[index] ?? 0 : FloorHalf(first[index] + second[index]);
        return offsets;
    }

    /// <summary>One lift per group member: the median land height of its columns, clamped to MaxDrop..MaxRise;
    /// pinned members keep 0. <paramref name="group"/> says which member each column belongs to (-1 for none).
    /// Members are then held within one step per SlopeRun columns of each other, and members still too far apart
    /// fall back to 0.</summary>
    public static int[] PlanGroupLifts(int sizeX, int sizeZ, int[] group, bool[] pinned, int?[] land, TerrainFollowSettings settings)
    {
        if (sizeX <= 0 || sizeZ <= 0) throw new ArgumentOutOfRangeException(nameof(sizeX));
        int count = sizeX * sizeZ;
        if (group is null || group.Length != count) throw new ArgumentException("One group a column.", nameof(group));
        if (land is null || land.Length != count) throw new ArgumentException("One height a column.", nameof(land));
        if (pinned is null) throw new ArgumentNullException(nameof(pinned));
        settings ??= new TerrainFollowSettings();
        int members = pinned.Length;
        int run = Math.Max(1, settings.SlopeRun);
        var lifts = new int[members];
        var heights = new List<int>[members];
        for (int member = 0; member < members; member++) heights[member] = new List<int>();
        for (int index = 0; index < count; index++)
        {
            int member = group[index];
            if (member < 0) continue;
            if (member >= members) throw new ArgumentException("A group has no pinned flag.", nameof(pinned));
            if (land[index] is int top) heights[member].Add(top);
        }
        // Pinned members, and members with no known land, start at 0.
        for (int member = 0; member < members; member++)
            if (!pinned[member] && heights[member].Count > 0)
            {
                heights[member].Sort();
                // Lower median: heights 1, 3, 5, 8 pick index 1, so 3.
                int target = heights[member][(heights[member].Count - 1) / 2];
                lifts[member] = Math.Max(-Math.Max(0, settings.MaxDrop), Math.Min(Math.Max(0, settings.MaxRise), target));
            }
        // Chebyshev distance from each member to the nearest column of every other member
        var apart = new int[members, members];
        // Touching columns (distance 1) allow no difference. A distance of 7 with SlopeRun 3
        // allows (7 - 1) / 3 = 2. A pair that never met is unbounded.
        int Allowed(int a, int b) => apart[a, b] >= MarchUnknown ? MarchFar : Math.Max(0, apart[a, b] - 1) / run;
        var nearest = new int[count];
        var frontier = new Queue<int>();
        for (int member = 0; member < members; member++)
        {
            for (int b = 0; b < members; b++) apart[member, b] = MarchUnknown;
            // A member with no columns seeds nothing, so its distances stay unknown. The queue is
            // empty again after each member's march.
            for (int index = 0; index < count; index++) { nearest[index] = group[index] == member ? 0 : MarchUnknown; if (nearest[index] == 0) frontier.Enqueue(index); }
            while (frontier.Count > 0)
            {
                int clear = frontier.Dequeue();
                int into = group[clear];
                // Breadth-first order reaches each other member's nearest column first, and the
                // comparison keeps the minimum.
                if (into >= 0 && into != member && nearest[clear] < apart[member, into]) apart[member, into] = nearest[clear];
                int column = clear % sizeX, row = clear / sizeX;
                for (int oz = -1; oz <= 1; oz++)
                    for (int ox = -1; ox <= 1; ox++)
                    {
                        int nx = column + ox, nz = row + oz;
                        if (nx < 0 || nz < 0 || nx >= sizeX || nz >= sizeZ) continue;
                        int near = nz * sizeX + nx;
                        if (nearest[near] == MarchUnknown) { nearest[near] = nearest[clear] + 1; frontier.Enqueue(near); }
                    }
            }
        }
        // The pass count is bounded, so some pairs can remain too far apart. The loop further down
        // handles those.
        for (int pass = 0; pass < 4 * members + 8; pass++)
        {
            bool changed = false;
            for (int a = 0; a < members; a++)
                for (int b = 0; b < members; b++)
                {
                    int allowed;
                    if (a == b || Math.Abs(lifts[a] - lifts[b]) <= (allowed = Allowed(a, b))) continue;
                    // A pinned member never moves. Otherwise the member with the larger absolute
                    // lift moves, and on a tie the one with the higher index.
                    int moved = pinned[b] ? a : pinned[a] ? b : Math.Abs(lifts[a]) > Math.Abs(lifts[b]) || Math.Abs(lifts[a]) == Math.Abs(lifts[b]) && a > b ? a : b;
                    if (pinned[moved]) continue;   // both members are pinned
                    int other = moved == a ? lifts[b] : lifts[a];
                    // Clamps the moved lift into other - allowed .. other + allowed.
                    int target = Math.Max(other - allowed, Math.Min(other + allowed, lifts[moved]));
                    if (target == lifts[moved]) continue;
                    lifts[moved] = target;
                    changed = true;
                }
            if (!changed) break;
        }
        // members still too far apart fall back to no lift
        for (int pass = 0; pass < members; pass++)
        {
            // A lift set to 0 here is never changed again, so each member can change at most once.
            // Pairs where neither side has an unpinned nonzero lift stay apart.
            bool changed = false;
            for (int a = 0; a < members; a++)
                for (int b = 0; b < members; b++)
                    if (a != b && Math.Abs(lifts[a] - lifts[b]) > Allowed(a, b))
                    {
                        int moved = !pinned[a] && lifts[a] != 0 ? a : !pinned[b] && lifts[b] != 0 ? b : -1;
                        if (moved < 0) continue;
                        lifts[moved] = 0;
                        changed = true;
                    }
            if (!changed) break;
        }
        return lifts;
    }

    /// <summary>Chebyshev distance from each column to its nearest flat column; <paramref name="source"/> receives
    /// that flat column's lift.</summary>
    /// <param name="levelLift">Each flat column's own lift. Omitted = 0.</param>
    static int[] NearestLevel(int sizeX, int sizeZ, bool[] level, int[]? levelLift, out int[] source)
    {
        // Breadth-first over eight neighbours gives Chebyshev distance. A column equally near two
        // flat columns takes the lift of whichever reaches it first in queue order. Without flat
        // columns, every distance stays MarchUnknown and every source stays 0.
        var near = new int[sizeX * sizeZ];
        source = new int[sizeX * sizeZ];
        var open = new Queue<int>();
        for (int index = 0; index < near.Length; index++)
        {
            near[index] = level[index] ? 0 : MarchUnknown;
            if (level[index]) source[index] = levelLift is not null ? levelLift[index] : 0;
            if (level[index]) open.Enqueue(index);
        }
        while (open.Count > 0)
        {
            int cell = open.Dequeue();
            int x = cell % sizeX, z = cell / sizeX;
            for (int oz = -1; oz <= 1; oz++)
                for (int ox = -1; ox <= 1; ox++)
                {
                    int nx = x + ox, nz = z + oz;
                    if (nx < 0 || nz < 0 || nx >= sizeX || nz >= sizeZ) continue;
                    int neighbour = nz * sizeX + nx;
                    if (near[neighbour] != MarchUnknown) continue;
                    near[neighbour] = near[cell] + 1;
                    source[neighbour] = source[cell];
                    open.Enqueue(neighbour);
                }
        }
        return near;
    }

    /// <summary>Two sweeps, forward then backward: each column takes <paramref name="pick"/> of itself and every
    /// neighbour's value plus <paramref name="step"/>, skipping unknown values.</summary>
    static void Chamfer(int[] values, int sizeX, int sizeZ, int step, Func<int, int, int> pick)
    {
        // Sweeps update in place, so a value written early in a sweep feeds later columns of the
        // same sweep.
        for (int orient = 0; orient < 2; orient++)
        {
            bool away = orient == 0;
            for (int i = 0; i < values.Length; i++)
            {
                int index = away ? i : values.Length - 1 - i, x = index % sizeX, z = index / sizeX;
                int best = values[index];
                for (int oz = -1; oz <= 1; oz++)
                    for (int ox = -1; ox <= 1; ox++)
                    {
                        if (ox == 0 && oz == 0) continue;
                        int nx = x + ox, nz = z + oz;
                        if (nx < 0 || nz < 0 || nx >= sizeX || nz >= sizeZ) continue;
                        int other = values[nz * sizeX + nx];
                        if (other >= MarchUnknown || other < -MarchUnknown) continue;
                        best = pick(best, other + step);
                    }
                values[index] = best;
            }
        }
    }

    /// <summary>
    /// C# division truncates toward zero, but this rounds down instead: -7 gives -4 and 7 gives 3.
    /// </summary>
    static int FloorHalf(int value) => value < 0 ? -((-value + 1) / 2) : value / 2;
}
