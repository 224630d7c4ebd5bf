using System;
using System.Collections.Generic;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Deferred, read-through projection of one column. The native cell reader is
    /// called at most once per y; later reads, clears and replacements work on the
    /// cached cells.
    /// </summary>
    public sealed class IsekaiGatheringColumnProjection
    {
        public readonly struct Cell
        {
            public Cell(bool fullOpaque, bool cutoutCross, bool supportsStanding, bool clearance)
            {
                FullOpaque = fullOpaque;
                CutoutCross = cutoutCross;
                SupportsStanding = supportsStanding;
                Clearance = clearance;
            }

            public static Cell Air => new Cell(fullOpaque: false, cutoutCross: false, supportsStanding: false, clearance: true);
            public bool FullOpaque { get; }
            public bool CutoutCross { get; }
            public bool SupportsStanding { get; }
            public bool Clearance { get; }
        }

        private readonly Func<int, Cell?> _native;
        /// <summary>
        /// Null results are cached too, so a missing native cell is never asked for again.
        /// </summary>
        private readonly Dictionary<int, Cell?> _cells = new Dictionary<int, Cell?>();

        public IsekaiGatheringColumnProjection(Func<int, Cell?> native)
        {
            _native = native ?? throw new ArgumentNullException(nameof(native));
        }

        public Cell? Read(int y)
        {
            if (!_cells.TryGetValue(y, out Cell? cell))
            {
                cell = _native(y);
                // Add rather than indexer, because the key is known to be absent here.
                _cells.Add(y, cell);
            }
            return cell;
        }

        public void Clear(int y)
        {
            // Clearing never calls the native reader. The cell becomes Air even if it was never
            // read.
            _cells[y] = Cell.Air;
        }

        /// <summary>
        /// A non-solid or cutout replacement is skipped when the current cell is
        /// missing, or is fully opaque without being a cutout cross.
        /// </summary>
        public void Set(int y, Cell replacement, bool nonSolidOrCutout)
        {
            if (nonSolidOrCutout)
            {
                // This read may call the native reader. The check must see the real current cell,
                // not an absent cache entry.
                Cell? previous = Read(y);
                if (!previous.HasValue || (previous.Value.FullOpaque && !previous.Value.CutoutCross))
                {
                    return;
                }
            }
            _cells[y] = replacement;
        }

        /// <summary>
        /// Scans from maxY downward; maxY may be at most int.MaxValue - 2 so that
        /// the two clearance cells above a floor stay addressable. A missing native
        /// cell returns false, never Air.
        /// </summary>
        public bool TryGetStandingBase(int minY, int maxY, out int baseY)
        {
            baseY = default;
            // 2147483645 is int.MaxValue - 2, so y + 2 below cannot overflow.
            if (minY > maxY || maxY > 2147483645)
            {
                throw new ArgumentOutOfRangeException(nameof(maxY));
            }

            // A long counter stops the decrement from wrapping when minY is int.MinValue.
            for (long candidate = maxY; candidate >= minY; candidate--)
            {
                int y = (int)candidate;
                Cell? floor = Read(y);
                if (!floor.HasValue)
                {
                    return false;
                }
                // The first non-clearance cell from the top is the floor. The scan never looks
                // past it, even if it fails.
                if (!floor.Value.Clearance)
                {
                    if (!floor.Value.SupportsStanding)
                    {
                        return false;
                    }
                    Cell? lower = Read(y + 1);
                    Cell? upper = Read(y + 2);
                    if (!lower.HasValue || !upper.HasValue || !lower.Value.Clearance || !upper.Value.Clearance)
                    {
                        return false;
                    }
                    // The base is the first cell above the floor. For example, a floor at 10 with
                    // 11 and 12 clear gives baseY 11.
                    baseY = y + 1;
                    return true;
                }
            }
            return false;
        }
    }
}
