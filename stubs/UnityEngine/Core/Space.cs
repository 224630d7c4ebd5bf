// Stand-in for UnityEngine.Space (coordinate space of Transform operations).
using System;

namespace UnityEngine
{
    public enum Space
    {
        World = 0,
        Self = 1,
    }
}
