using System.Security.Cryptography;
using IxdeZa.Core.Content;
using IxdeZa.Core.Generation;
using IxdeZa.Integrations.VoxelPlay4.AuthoringNative;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public enum VoxelAuthoredTreeAdmissionMode
    {
        NativeOrder = 0,
        ExcludeIntersectingTreesV1 = 1,
        // The native worker's name for the mode whose design cells keep native tree trunks out.
        ProtectedTrunkColumn = ExcludeIntersectingTreesV1,
        // The network root's name for the mode that keeps Voxel Play's native tree order.
        NativeCompatible = NativeOrder,
        // No authored admission: trees keep the native order.
        None = NativeOrder,
        // The performance probe's name for the order the pack's own trees stand in: native order.
        RootedInPackStandard = NativeOrder
    }

    /// <summary>
    /// Running is zero, so a default status reads as a capture still running.
    /// </summary>
    public enum VoxelDesignCaptureStatus
    {
        Running = 0,
        Ready = 1,
        // The extraction controller's names: still scanning, and ready to complete.
        Scanning = Running,
        ReadyToComplete = Ready,
        Rejected = 2,
        Cancelled = 3
    }
}
