using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.World
{
    /// <summary>
    /// A checked attachment position: the support voxel, the hit face on it and the free cell the
    /// attachment fills beyond that face.
    /// </summary>
    public readonly struct SurfaceAttachmentPlan
    {
        internal SurfaceAttachmentPlan(VoxelAddress support, VoxelAddress target, VoxelHitFace face)
        {
            Support = support;
            Target = target;
            Face = face;
        }

        public VoxelAddress Support { get; }
        public VoxelAddress Target { get; }
        public VoxelHitFace Face { get; }
    }
}
