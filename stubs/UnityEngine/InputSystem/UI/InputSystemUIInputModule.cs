// Stand-in for UnityEngine.InputSystem.UI.InputSystemUIInputModule (UI input from the Input System;
// the player delivers clicks itself).
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem.UI
{
    public partial class InputSystemUIInputModule : BaseInputModule
    {
        public float moveRepeatDelay { get; set; } = 0.5f;
        public float moveRepeatRate { get; set; } = 0.1f;
        public bool deselectOnBackgroundClick { get; set; } = true;
        public void AssignDefaultActions() { }
        public void UnassignActions() { }
    }
}
