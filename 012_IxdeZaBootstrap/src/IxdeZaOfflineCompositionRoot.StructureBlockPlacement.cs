using System.Collections.Generic;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot
    {
        /// <summary>A structure's queued writes, one list per chunk (StructureCellIsAir).</summary>
        private struct StructureBlockPlacement
        {
            public Dictionary<ChunkCoord, List<VoxelWrite>> writes;
        }
    }
}
