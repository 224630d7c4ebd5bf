// Stand-in for UnityEngine.FindObjectsSortMode (sorting of FindObjectsByType).
using System;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1,
    }
}
