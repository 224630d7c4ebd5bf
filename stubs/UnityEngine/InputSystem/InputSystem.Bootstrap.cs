// Stand-in for UnityEngine.InputSystem.InputSystem.onAfterUpdate: raised once the devices hold this
// update's state (at the start of each frame and after a manual Update).
using System;

namespace UnityEngine.InputSystem
{
    public static partial class InputSystem
    {
        public static event Action onAfterUpdate;

        static void RaiseAfterUpdate()
        {
            try { onAfterUpdate?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
