// Stand-in for the player window's OS focus (Application.isFocused, OnApplicationFocus, focusChanged):
// the player turns it with SetFocus (not a Unity member) as the window loses or regains the focus.
// Each active MonoBehaviour gets OnApplicationFocus; with the Input System's default background
// behaviour the keyboard and mouse are reset (their buttons let go) and their state events dropped
// while away.
using System.Linq;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public static partial class Application
    {
        static bool s_Focused = true;

        public static bool isFocused => s_Focused;

        /// <summary>The devices are reset as the window loses the focus and their events dropped while it is away.</summary>
        internal static bool InputDevicesFollowFocus => InputSystem.InputSystem.settings.backgroundBehavior != InputSettings.BackgroundBehavior.IgnoreFocus;

        public static void SetFocus(bool focused)
        {
            if (s_Focused == focused) return;
            s_Focused = focused;
            if (!focused && InputDevicesFollowFocus)
                foreach (InputDevice device in InputSystem.InputSystem.devices)
                {
                    if (device is Keyboard keyboard) foreach (KeyControl key in keyboard.allKeys) key.Release();
                    if (device is Mouse mouse) foreach (ButtonControl button in new[] { mouse.leftButton, mouse.rightButton, mouse.middleButton, mouse.forwardButton, mouse.backButton }) button.Release();
                }
            foreach (MonoBehaviour behaviour in EngineLoop.EnumerateLiveObjects(typeof(MonoBehaviour), false).Cast<MonoBehaviour>().ToArray())
                if (behaviour.isActiveAndEnabled) EngineLoop.InvokeMessage(behaviour, "OnApplicationFocus", focused);
            focusChanged?.Invoke(focused);
        }
    }
}
