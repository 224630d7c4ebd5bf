/*
 * Byte enums for shutdown reasons and unavailable codes, plus an internal enum of frame dialects.
 */
namespace IxdeZa.Integrations.VoxelPlay4
{
    public enum NativeShutdownReason : byte
    {
        Graceful = 1,
        Fault = 2,
        ParentExit = 3
    }

    public enum NativeUnavailableCode : byte
    {
        Capacity = 1,
        Deadline = 2,
        UnsupportedProfile = 3,
        WorkerFault = 4,
        ResourceLimit = 5,
        // The names the worker's preparation dispatch uses.
        DeadlineExceeded = Deadline,
        Unsupported = UnsupportedProfile,
        Internal = WorkerFault
    }

    internal enum NativeWorkerFrameDialect
    {
        /// <summary>
        /// The dialects start at 3, so a default of 0 names no dialect.
        /// </summary>
        V1 = 3,
        TemplateV2 = 4
    }
}
