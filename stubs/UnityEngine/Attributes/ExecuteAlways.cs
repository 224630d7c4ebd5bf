// Stand-in for UnityEngine.ExecuteAlways (runs a script in edit mode too).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class ExecuteAlways : Attribute { }
}
