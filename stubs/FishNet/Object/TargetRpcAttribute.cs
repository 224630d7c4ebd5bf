// Stand-in for FishNet.Object.TargetRpcAttribute: marks a method the server calls to run on the
// client named by its first argument.
using System;

namespace FishNet.Object
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed partial class TargetRpcAttribute : Attribute
    {
    }
}
