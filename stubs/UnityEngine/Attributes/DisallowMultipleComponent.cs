// Stand-in for UnityEngine.DisallowMultipleComponent (one component of a type per GameObject).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    public sealed partial class DisallowMultipleComponent : Attribute { }
}
