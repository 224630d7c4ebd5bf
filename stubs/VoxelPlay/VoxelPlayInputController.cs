// Stand-in for Voxel Play's VoxelPlayInputController: turns the devices into logical buttons
// (InputButtonNames) and axes each frame. This default reads the stand-in keyboard and mouse:
// WASD move, Space jumps, Left Shift runs, Left Ctrl crouches, E/Q fly up/down, mouse buttons are
// Button1, Button2 and MiddleButton.
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace VoxelPlay {

    [DefaultExecutionOrder(-100)]
    public partial class VoxelPlayInputController : MonoBehaviour {

        public bool focused = true;
        public InputButtonState[] buttons = new InputButtonState[8];
        public Vector2 screenPos;
        public float mouseX, mouseY, mouseScrollWheel;
        public float horizontalAxis, verticalAxis;
        public bool anyAxisButtonPressed, anyKey;

        protected virtual void Update() {
            UpdateImpl();
        }

        protected virtual void UpdateImpl() {
            for (int k = 0; k < buttons.Length; k++) buttons[k].pressState = InputButtonPressState.None;
            horizontalAxis = verticalAxis = mouseX = mouseY = mouseScrollWheel = 0f;
            anyAxisButtonPressed = anyKey = false;
            if (!enabled || !focused) return;
            UpdateInputState();
        }

        protected virtual void UpdateInputState() {
            Mouse mouse = Mouse.current;
            if (mouse != null) {
                screenPos = mouse.position.ReadValue();
                Vector2 delta = mouse.delta.ReadValue();
                mouseX = delta.x * 0.1f;
                mouseY = delta.y * 0.1f;
                ReadButton(InputButtonNames.Button1, mouse.leftButton);
                ReadButton(InputButtonNames.Button2, mouse.rightButton);
                ReadButton(InputButtonNames.MiddleButton, mouse.middleButton);
            }
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null) {
                horizontalAxis = (keyboard[Key.D].isPressed ? 1f : 0f) - (keyboard[Key.A].isPressed ? 1f : 0f);
                verticalAxis = (keyboard[Key.W].isPressed ? 1f : 0f) - (keyboard[Key.S].isPressed ? 1f : 0f);
                ReadButton(InputButtonNames.Jump, keyboard[Key.Space]);
                ReadButton(InputButtonNames.LeftShift, keyboard[Key.LeftShift]);
                ReadButton(InputButtonNames.LeftControl, keyboard[Key.LeftCtrl]);
                ReadButton(InputButtonNames.Up, keyboard[Key.E]);
                ReadButton(InputButtonNames.Down, keyboard[Key.Q]);
            }
            anyAxisButtonPressed = horizontalAxis != 0f || verticalAxis != 0f;
            anyKey |= anyAxisButtonPressed;
        }

        void ReadButton(InputButtonNames name, ButtonControl control) {
            if (control == null) return;
            InputButtonPressState state = control.wasPressedThisFrame ? InputButtonPressState.BeginPress
                : control.wasReleasedThisFrame ? InputButtonPressState.Release
                : control.isPressed ? InputButtonPressState.Pressed : InputButtonPressState.None;
            if (state == InputButtonPressState.BeginPress) buttons[(int)name].pressStartTime = Time.time;
            buttons[(int)name].pressState = state;
            anyKey |= state != InputButtonPressState.None;
        }

        public bool GetButton(InputButtonNames name) {
            InputButtonPressState state = buttons[(int)name].pressState;
            return state == InputButtonPressState.BeginPress || state == InputButtonPressState.Pressed;
        }

        public bool GetButtonDown(InputButtonNames name) {
            return buttons[(int)name].pressState == InputButtonPressState.BeginPress;
        }

        public bool GetButtonUp(InputButtonNames name) {
            return buttons[(int)name].pressState == InputButtonPressState.Release;
        }

        static KeyControl FindKey(string name) {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null || !Enum.TryParse(name, true, out Key key)) return null;
            return keyboard[key];
        }

        /// <summary>True while the named key (a Key name such as "t" or "space") is held.</summary>
        public bool GetKey(string name) {
            KeyControl key = FindKey(name);
            return enabled && focused && key != null && key.isPressed;
        }

        public bool GetKeyDown(string name) {
            KeyControl key = FindKey(name);
            return enabled && focused && key != null && key.wasPressedThisFrame;
        }

        public bool GetKeyUp(string name) {
            KeyControl key = FindKey(name);
            return enabled && focused && key != null && key.wasReleasedThisFrame;
        }
    }
}
