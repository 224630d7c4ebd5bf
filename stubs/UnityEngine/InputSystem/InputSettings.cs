// Stand-in for UnityEngine.InputSystem.InputSettings (how the Input System updates and treats focus).
namespace UnityEngine.InputSystem
{
    public partial class InputSettings : ScriptableObject
    {
        public enum UpdateMode { ProcessEventsInDynamicUpdate = 1, ProcessEventsInFixedUpdate = 2, ProcessEventsManually = 3 }
        public enum BackgroundBehavior { ResetAndDisableNonBackgroundDevices = 0, ResetAndDisableAllDevices = 1, IgnoreFocus = 2 }
        public enum EditorInputBehaviorInPlayMode { PointersAndKeyboardsRespectGameViewFocus = 0, AllDeviceInputAlwaysGoesToGameView = 2 }

        public UpdateMode updateMode { get; set; } = UpdateMode.ProcessEventsInDynamicUpdate;
        public BackgroundBehavior backgroundBehavior { get; set; } = BackgroundBehavior.ResetAndDisableNonBackgroundDevices;
        public EditorInputBehaviorInPlayMode editorInputBehaviorInPlayMode { get; set; }
        public float defaultButtonPressPoint { get; set; } = 0.5f;
        public float buttonReleaseThreshold { get; set; } = 0.75f;
        public bool compensateForScreenOrientation { get; set; } = true;
    }
}
