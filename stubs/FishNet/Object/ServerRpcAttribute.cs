// Stand-in for FishNet.Object.ServerRpcAttribute: marks a method a client calls to run on the server.
using System;

namespace FishNet.Object
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed partial class ServerRpcAttribute : Attribute
    {
    }
}
