// Stand-in for UnityEngine.SerializeReference (serializes a field by reference).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed partial class SerializeReference : Attribute { }
}
