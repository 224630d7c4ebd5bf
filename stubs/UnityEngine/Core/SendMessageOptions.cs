// Stand-in for UnityEngine.SendMessageOptions (whether SendMessage requires a receiver).
using System;

namespace UnityEngine
{
    public enum SendMessageOptions
    {
        RequireReceiver = 0,
        DontRequireReceiver = 1,
    }
}
