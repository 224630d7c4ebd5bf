using IxdeZa.Core.World;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot
    {
        /// <summary>The voxel layout a rug is traced across (RugContinues).</summary>
        private struct NearbyRug
        {
            public VoxelGridLayout layout;
        }
    }
}
