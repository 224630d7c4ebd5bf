using System;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// Bits combine freely; None means neither flag is set.
    /// </summary>
    [Flags]
    public enum ChunkPayloadFlags : ushort
    {
        None = 0,
        VoxelProperties = 1 << 0,
        MicroVoxels = 1 << 1,
        // Every state bit at once: the capture default of the ready offline session.
        AllState = VoxelProperties | MicroVoxels,
        // Names the Bootstrap's captures use; each of them asks for the whole chunk state.
        All = AllState,
        Block = AllState,
        Light = AllState,
        BaseWorld = AllState,
        PlayerRecords = AllState
    }
}
