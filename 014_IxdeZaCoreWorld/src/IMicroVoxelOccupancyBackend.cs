using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.World
{
    public interface IMicroVoxelOccupancyBackend
    {
        /// <summary>The exact 16×16×16 allocation units represented by one whole macro block.</summary>
        public const int FullBlockUnits = 16 * 16 * 16;

        /// <summary>
        /// A whole block corresponds to FullBlockUnits, 16 × 16 × 16 = 4096 units.
        /// </summary>
        bool TryReadOccupancy(VoxelAddress address, out int occupiedUnits);
    }
}
