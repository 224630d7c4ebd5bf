/*
 * Byte enums naming a worker pair's role and build kind; neither one has a zero member.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using UnityEngine;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public enum NativeWorkerPairRole : byte
    {
        Root = 1,
        Worker = 2,
        Server = 3,
        WorkerServer = 4
    }

    public enum NativeWorkerPairBuildKind : byte
    {
        Development = 1,
        Release = 2
    }
}
