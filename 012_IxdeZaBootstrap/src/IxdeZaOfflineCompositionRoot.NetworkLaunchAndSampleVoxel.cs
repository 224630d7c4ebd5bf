using IxdeZa.Core.Kernel;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot
    {
        /// <summary>
        /// The network launch this scene runs under. A requested network role hands the scene to
        /// the network root before this root composes anything, so a world composed here is
        /// always an offline launch.
        /// </summary>
        internal IxdeZaSceneNetworkLaunch NetworkLaunch => IxdeZaSceneNetworkLaunch.Offline;

        /// <summary>The content of the pack's sample voxel, beside the sample item.</summary>
        public ContentHandle SampleVoxelContent => _sampleVoxelContent;
    }
}
