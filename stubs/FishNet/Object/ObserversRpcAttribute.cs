// Stand-in for FishNet.Object.ObserversRpcAttribute: marks a method the server calls to run on
// every observing client; BufferLast keeps the last call for clients that observe later.
using System;

namespace FishNet.Object
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed partial class ObserversRpcAttribute : Attribute
    {
        public bool BufferLast { get; set; }
    }
}
