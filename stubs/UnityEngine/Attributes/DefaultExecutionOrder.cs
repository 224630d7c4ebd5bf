// Stand-in for UnityEngine.DefaultExecutionOrder (script update order).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class)]
    public partial class DefaultExecutionOrder : Attribute
    {
        public int order { get; private set; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }
}
