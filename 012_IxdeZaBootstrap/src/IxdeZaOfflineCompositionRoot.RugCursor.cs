using IxdeZa.Core.Kernel;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot
    {
        /// <summary>The rug cell being traced from (RugContinues).</summary>
        private struct RugCursor
        {
            public VoxelAddress cell;
        }
    }
}
