// Stand-in for UnityEngine.SerializeField (marks a private field as serialized).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed partial class SerializeField : Attribute { }
}
