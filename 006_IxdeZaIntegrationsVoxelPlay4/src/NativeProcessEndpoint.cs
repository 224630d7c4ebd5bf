/*
 * Declares the two ends of a request/reply exchange: an endpoint that receives a request by a
 * deadline and sends replies, and a channel that trades one request for one reply.
 */
using System;
using System.IO.Pipes;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public interface INativeWorkerEndpoint : IDisposable
    {
        NativeRequest Receive(NativeDeadline deadline);
        void Send(NativeReply reply);
    }

    public interface INativeWorkerDeadlineEndpoint : INativeWorkerEndpoint
    {
        NativeDeadline PendingDeadline { get; }
        void Send(NativeReply reply, NativeDeadline deadline);
    }

    public interface INativeWorkerChannel : IDisposable
    {
        NativeReply Exchange(NativeRequest request, NativeDeadline deadline);
    }
}
