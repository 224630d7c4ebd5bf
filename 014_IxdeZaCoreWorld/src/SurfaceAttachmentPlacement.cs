using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.World
{
    /// <summary>
    /// Plans an attachment on one face of a support voxel. The checks run in the order of
    /// AttachmentPlacementStatus, so the first failing one names the result.
    /// </summary>
    public static class SurfaceAttachmentPlacement
    {
        /// <summary>The cell across <paramref name="face"/> from the support; false for a bad face or cell.</summary>
        public static bool TryGetTarget(VoxelGridLayout layout, VoxelAddress support, VoxelHitFace face, out VoxelAddress target)
        {
            target = default;
            if (layout is null || (uint)face > (uint)VoxelHitFace.PositiveZ) return false;
            int dx = face == VoxelHitFace.NegativeX ? -1 : face == VoxelHitFace.PositiveX ? 1 : 0;
            int dy = face == VoxelHitFace.NegativeY ? -1 : face == VoxelHitFace.PositiveY ? 1 : 0;
            int dz = face == VoxelHitFace.NegativeZ ? -1 : face == VoxelHitFace.PositiveZ ? 1 : 0;
            return layout.TryStep(support, dx, dy, dz, out target);
        }

        /// <summary>
        /// The plan is written only when the result is Ready. The support is read for its faces
        /// alone where the view can, and the target for occupancy.
        /// </summary>
        public static AttachmentPlacementStatus TryPlan(ISurfaceAttachmentReadView view, VoxelGridLayout layout,
            VoxelAddress support, VoxelHitFace face, AttachmentFaces allowedFaces, ref SurfaceAttachmentPlan plan)
        {
            if (view is null || !TryGetTarget(layout, support, face, out VoxelAddress target))
                return AttachmentPlacementStatus.InvalidRequest;
            var faceBit = (AttachmentFaces)(1 << (int)face);
            if ((allowedFaces & faceBit) == 0) return AttachmentPlacementStatus.FaceNotAllowed;
            AttachmentFaces supportFaces;
            bool read = view is ISurfaceAttachmentSupportReadView supportView
                ? supportView.TryReadSupport(support, out supportFaces)
                : view.TryRead(support, out supportFaces, out _);
            if (!read || !view.TryRead(target, out _, out bool occupied)) return AttachmentPlacementStatus.Unavailable;
            if ((supportFaces & faceBit) == 0) return AttachmentPlacementStatus.UnsupportedFace;
            if (occupied) return AttachmentPlacementStatus.Occupied;
            plan = new SurfaceAttachmentPlan(support, target, face);
            return AttachmentPlacementStatus.Ready;
        }
    }
}
