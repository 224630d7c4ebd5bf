using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.World
{
    /// <summary>
    /// One bit per face. All is the union of the six face bits, 63.
    /// </summary>
    [System.Flags] public enum AttachmentFaces : byte { None=0, NegativeX=1, PositiveX=2, NegativeY=4, PositiveY=8, NegativeZ=16, PositiveZ=32, All=63,
        // Names for where an attachment stands: on a floor (the support's top), under a ceiling, on walls.
        Floor=PositiveY, PositiveYPlanar=PositiveY, LowerBeam=PositiveY, Ceiling=NegativeY, Walls=NegativeX|PositiveX|NegativeZ|PositiveZ }
    public enum AttachmentPlacementStatus { InvalidRequest, FaceNotAllowed, Unavailable, UnsupportedFace, Occupied, Ready }
    /// <summary>
    /// occupied is reported together with the supporting faces in one read.
    /// </summary>
    public interface ISurfaceAttachmentReadView { bool TryRead(VoxelAddress cell, out AttachmentFaces supportingFaces, out bool occupied); }
    public interface ISurfaceAttachmentSupportReadView
    {
        bool TryReadSupport(VoxelAddress cell, out AttachmentFaces supportingFaces);
    }
}
