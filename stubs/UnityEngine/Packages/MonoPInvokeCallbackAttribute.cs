// Stand-in for AOT.MonoPInvokeCallbackAttribute (marks a static method called back from native code).
using System;

namespace AOT
{
    [AttributeUsage(AttributeTargets.Method)]
    public partial class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type) { }
    }
}
