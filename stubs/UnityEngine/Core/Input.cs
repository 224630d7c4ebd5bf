// Stand-in for UnityEngine.Input (the legacy input manager), read from the stand-in keyboard and mouse.
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public static partial class Input
    {
        static ButtonControl MouseButton(int button)
        {
            Mouse m = Mouse.current;
            if (m == null) return null;
            switch (button)
            {
                case 0: return m.leftButton;
                case 1: return m.rightButton;
                case 2: return m.middleButton;
                default: return null;
            }
        }

        public static Vector3 mousePosition => Mouse.current != null ? (Vector3)Mouse.current.position.ReadValue() : Vector3.zero;
        public static Vector2 mouseScrollDelta => Mouse.current != null ? Mouse.current.scroll.ReadValue() : Vector2.zero;
        public static bool mousePresent => Mouse.current != null;
        public static bool anyKey => Keyboard.current != null && Keyboard.current.anyKey.isPressed || (Mouse.current != null && (Mouse.current.leftButton.isPressed || Mouse.current.rightButton.isPressed));
        public static bool anyKeyDown => Keyboard.current != null && Keyboard.current.anyKey.wasPressedThisFrame;
        /// <summary>
        /// Always empty in this stub; Unity returns the characters typed this frame.
        /// </summary>
        public static string inputString => "";
        public static bool GetMouseButton(int button) => MouseButton(button)?.isPressed ?? false;
        public static bool GetMouseButtonDown(int button) => MouseButton(button)?.wasPressedThisFrame ?? false;
        public static bool GetMouseButtonUp(int button) => MouseButton(button)?.wasReleasedThisFrame ?? false;

        static float Held(Key key) => Keyboard.current != null && Keyboard.current[key].isPressed ? 1f : 0f;

        public static float GetAxisRaw(string axisName)
        {
            switch (axisName)
            {
                case "Horizontal": return Mathf.Clamp(Held(Key.D) + Held(Key.RightArrow) - Held(Key.A) - Held(Key.LeftArrow), -1f, 1f);
                case "Vertical": return Mathf.Clamp(Held(Key.W) + Held(Key.UpArrow) - Held(Key.S) - Held(Key.DownArrow), -1f, 1f);
                case "Mouse X": return Mouse.current != null ? Mouse.current.delta.ReadValue().x * 0.1f : 0f;
                case "Mouse Y": return Mouse.current != null ? Mouse.current.delta.ReadValue().y * 0.1f : 0f;
                case "Mouse ScrollWheel": return Mouse.current != null ? Mouse.current.scroll.ReadValue().y / 120f : 0f;
                default: return 0f;
            }
        }

        /// <summary>
        /// Returns the raw value here; Unity's GetAxis smooths keyboard axes, unlike GetAxisRaw.
        /// </summary>
        public static float GetAxis(string axisName) => GetAxisRaw(axisName);
        /// <summary>
        /// These three always give false in this stub; Unity reads the virtual buttons of the input
        /// settings.
        /// </summary>
        public static bool GetButton(string buttonName) => false;
        public static bool GetButtonDown(string buttonName) => false;
        public static bool GetButtonUp(string buttonName) => false;
    }
}
