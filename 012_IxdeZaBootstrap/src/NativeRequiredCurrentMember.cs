using IxdeZa.Core.Kernel;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// One chunk of a required CURRENT group image: the chunk's coordinate and revision, its alias
    /// and origin in the group, its metadata, its cells and its payload with the budget ticket that
    /// owns that payload. The fields keep this order, which the group's 80-byte record check names.
    /// </summary>
    internal struct NativeRequiredCurrentMember
    {
        internal ChunkCoord Coordinate;
        internal uint Revision;
        internal int Alias;
        internal int Origin;
        internal NativeCurrentMetadata Metadata;
        internal NativeCurrentCell[] Cells;
        internal byte[] Payload;
        internal NativeStorageBudget.PayloadAllocation PayloadOwner;
    }
}
