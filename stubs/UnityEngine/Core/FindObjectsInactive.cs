// Stand-in for UnityEngine.FindObjectsInactive (whether Find functions include inactive objects).
using System;

namespace UnityEngine
{
    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1,
    }
}
