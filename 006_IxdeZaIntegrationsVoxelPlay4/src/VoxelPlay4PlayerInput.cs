/*
 * Turns Unity Input System keyboard, mouse and gamepad state into the VoxelPlay input controller's
 * button press states, movement axes and mouse deltas on each update. UpdateImpl first resets the
 * per-frame outputs through ClearState. It then drops all input if the component is disabled,
 * unfocused, UI-captured, on the frame UI capture ended, or in server mode. Otherwise it calls
 * UpdateInputState, which reads the devices and sends each action through ReadBinding, ReadControl
 * or ReadClick; these write into the inherited buttons array and anyKey. Locomotion keys are
 * immutable structs replaced as a whole, and a static policy points an environment at this
 * controller and a UI prefab.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using VoxelPlay;

namespace IxdeZa.Integrations.VoxelPlay4 {
    /// <summary>
    /// A binding counts as pressed only when its modifier rule holds and at least one of its two
    /// keys is down; Key.None in either slot means that slot never fires, so a default pair never
    /// presses.
    /// </summary>
    public readonly struct VoxelPlay4KeyPair {
        public Key Primary { get; }
        public Key Secondary { get; }
        public VoxelPlay4KeyModifiers RequiredModifiers { get; }
        public bool ExactModifiers { get; }
        internal bool HasKeys => Primary != Key.None || Secondary != Key.None;
        /// <summary>
        /// Bindings with a modifier rule need their own held tracking, because the chord can
        /// complete after the key went down, when the key reports no new press.
        /// </summary>
        internal bool RequiresLogicalEdges =>
            RequiredModifiers != VoxelPlay4KeyModifiers.None || ExactModifiers;
        public VoxelPlay4KeyPair(Key primary, Key secondary = Key.None,
            VoxelPlay4KeyModifiers requiredModifiers = VoxelPlay4KeyModifiers.None,
            bool exactModifiers = false) {
            Primary = primary;
            Secondary = secondary;
            RequiredModifiers = requiredModifiers;
            ExactModifiers = exactModifiers;
        }
        internal bool IsPressed(Keyboard keyboard) =>
            ModifiersMatch(keyboard) && (IsPressed(keyboard, Primary) || IsPressed(keyboard, Secondary));
        internal ButtonControl PrimaryControl(Keyboard keyboard) =>
            ModifiersMatch(keyboard) ? Control(keyboard, Primary) : null;
        internal ButtonControl SecondaryControl(Keyboard keyboard) =>
            ModifiersMatch(keyboard) ? Control(keyboard, Secondary) : null;
        /// <summary>
        /// Left and right variants count as one modifier. For example, with Required = Control:
        /// Ctrl+Shift held passes in subset mode but fails in exact mode, and a null keyboard
        /// always fails.
        /// </summary>
        bool ModifiersMatch(Keyboard keyboard) {
            if (keyboard == null) return false;
            VoxelPlay4KeyModifiers pressed = VoxelPlay4KeyModifiers.None;
            if (keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed) pressed |= VoxelPlay4KeyModifiers.Control;
            if (keyboard.leftAltKey.isPressed || keyboard.rightAltKey.isPressed) pressed |= VoxelPlay4KeyModifiers.Alt;
            if (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed) pressed |= VoxelPlay4KeyModifiers.Shift;
            return ExactModifiers ? pressed == RequiredModifiers : (pressed & RequiredModifiers) == RequiredModifiers;
        }
        static bool IsPressed(Keyboard keyboard, Key key) => key != Key.None && keyboard[key].isPressed;
        static ButtonControl Control(Keyboard keyboard, Key key) => keyboard != null && key != Key.None ? keyboard[key] : null;
    }
    public readonly struct VoxelPlay4LocomotionBindings {
        public VoxelPlay4KeyPair MoveForward { get; }
        public VoxelPlay4KeyPair MoveBackward { get; }
        public VoxelPlay4KeyPair MoveLeft { get; }
        public VoxelPlay4KeyPair MoveRight { get; }
        public VoxelPlay4KeyPair Jump { get; }
        public VoxelPlay4KeyPair Sprint { get; }
        public VoxelPlay4KeyPair Crouch { get; }
        /// <summary>
        /// When a blocker's keys are down, the matching binding reads as released, so the pair acts
        /// as a chord guard.
        /// </summary>
        public VoxelPlay4KeyPair CrouchChordBlocker { get; }
        public VoxelPlay4KeyPair SprintChordBlocker { get; }
        public VoxelPlay4LocomotionBindings(VoxelPlay4KeyPair moveForward,
            VoxelPlay4KeyPair moveBackward, VoxelPlay4KeyPair moveLeft,
            VoxelPlay4KeyPair moveRight, VoxelPlay4KeyPair jump,
            VoxelPlay4KeyPair sprint, VoxelPlay4KeyPair crouch,
            VoxelPlay4KeyPair crouchChordBlocker = default,
            VoxelPlay4KeyPair sprintChordBlocker = default) {
            MoveForward = moveForward; MoveBackward = moveBackward; MoveLeft = moveLeft;
            MoveRight = moveRight; Jump = jump; Sprint = sprint; Crouch = crouch;
            CrouchChordBlocker = crouchChordBlocker; SprintChordBlocker = sprintChordBlocker;
        }
        /// <summary>
        /// Each direction accepts a letter or an arrow, and holding Tab blocks crouch; sprint has
        /// no blocker.
        /// </summary>
        public static VoxelPlay4LocomotionBindings Default { get; } = new(
            new VoxelPlay4KeyPair(Key.W, Key.UpArrow),
            new VoxelPlay4KeyPair(Key.S, Key.DownArrow),
            new VoxelPlay4KeyPair(Key.A, Key.LeftArrow),
            new VoxelPlay4KeyPair(Key.D, Key.RightArrow),
            new VoxelPlay4KeyPair(Key.Space), new VoxelPlay4KeyPair(Key.LeftShift, Key.RightShift),
            new VoxelPlay4KeyPair(Key.LeftCtrl, Key.RightCtrl),
            crouchChordBlocker: new VoxelPlay4KeyPair(Key.Tab));
    }
    /// <summary>Supplies VoxelPlay input through the Unity input system.</summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-100)]
    public sealed class VoxelPlay4PlayerInput : VoxelPlayInputController {
        /// <summary>
        /// One flag per mouse button (left, right, middle); a click reports Pressed or Release only
        /// after its BeginPress was seen here.
        /// </summary>
        readonly bool[] _clickArmed = new bool[3];
        /// <summary>
        /// Logical held state for tracked bindings, indexed by the button name's integer value, so
        /// every name passed to ReadBinding must map below 7.
        /// </summary>
        readonly bool[] _boundControlHeld = new bool[7];
        /// <summary>
        /// Frame on which UI capture ended; UpdateImpl ignores all input for that whole frame.
        /// </summary>
        int _suppressThroughFrame = -1;
        bool _uiCaptured;
        Mouse _lastMouse;
        Keyboard _lastKeyboard;
        Gamepad _lastGamepad;
        VoxelPlay4LocomotionBindings _locomotion = VoxelPlay4LocomotionBindings.Default;
        bool _flightInputEnabled;
        public bool UiCaptured => _uiCaptured;
        /// <summary>
        /// While flight is enabled, the jump and crouch bindings drive upward and downward flight
        /// instead of jumping and crouching.
        /// </summary>
        public void SetFlightInputEnabled(bool enabled) {
            // The four buttons whose meaning changes with flight are cleared. A tracked binding
            // still held after the switch then starts again as a fresh press rather than carrying
            // over its old role.
            if (_flightInputEnabled == enabled) return;
            _flightInputEnabled = enabled;
            _boundControlHeld[(int)InputButtonNames.Up] = false;
            _boundControlHeld[(int)InputButtonNames.Down] = false;
            _boundControlHeld[(int)InputButtonNames.Jump] = false;
            _boundControlHeld[(int)InputButtonNames.LeftControl] = false;
            if (buttons == null) return;
            buttons[(int)InputButtonNames.Up].pressState = InputButtonPressState.None;
            buttons[(int)InputButtonNames.Down].pressState = InputButtonPressState.None;
            buttons[(int)InputButtonNames.Jump].pressState = InputButtonPressState.None;
            buttons[(int)InputButtonNames.LeftControl].pressState = InputButtonPressState.None;
        }
        public void ConfigureLocomotion(VoxelPlay4LocomotionBindings bindings) {
            _locomotion = bindings;
            ClearState(true);
        }
        public void SetUiCaptured(bool captured) {
            // Only a captured-to-free change sets the suppression frame; capturing again, or
            // releasing twice, does not move it.
            if (_uiCaptured && !captured) _suppressThroughFrame = Time.frameCount;
            _uiCaptured = captured;
            ClearState(true);
        }
        void OnApplicationFocus(bool hasFocus) {
            focused = hasFocus;
            if (!hasFocus) ClearState(true);
        }
        void OnDisable() => ClearState(true);
        protected override void UpdateImpl() {
            // Press states and axes are rebuilt from nothing each frame, while click arms and held
            // flags survive unless input is gated off below.
            ClearState(false);
            if (!enabled || !focused || _uiCaptured ||
                Time.frameCount == _suppressThroughFrame ||
                (VoxelPlayEnvironment.instance != null && VoxelPlayEnvironment.instance.isServerMode)) {
                Array.Clear(_clickArmed, 0, _clickArmed.Length);
                Array.Clear(_boundControlHeld, 0, _boundControlHeld.Length);
                return;
            }
            UpdateInputState();
        }
        protected override void UpdateInputState() {
            Keyboard keyboard = Keyboard.current;
            Mouse mouse = Mouse.current;
            Gamepad gamepad = Gamepad.current;
            // A new keyboard or gamepad instance makes old held flags meaningless, and a new mouse
            // does the same for click arms.
            if (keyboard != _lastKeyboard || gamepad != _lastGamepad) {
                Array.Clear(_boundControlHeld, 0, _boundControlHeld.Length);
                _lastKeyboard = keyboard;
                _lastGamepad = gamepad;
            }
            if (mouse != _lastMouse) {
                Array.Clear(_clickArmed, 0, _clickArmed.Length);
                _lastMouse = mouse;
            }
            if (mouse != null) {
                screenPos = mouse.position.ReadValue();
                Vector2 pointerDelta = mouse.delta.ReadValue();
                // Raw pixel delta is scaled down by ten; for example, a 25-pixel move gives mouseX
                // 2.5.
                mouseX = pointerDelta.x * 0.1f;
                mouseY = pointerDelta.y * 0.1f;
                ReadClick(InputButtonNames.Button1, mouse.leftButton, 0);
                ReadClick(InputButtonNames.Button2, mouse.rightButton, 1);
                ReadClick(InputButtonNames.MiddleButton, mouse.middleButton, 2);
            }
            // Stick and keys add together and are clamped later. For example, stick x 0.6 plus D
            // gives 1.6, clamped to 1, and A with D held cancels to 0.
            Vector2 movement = gamepad == null ? Vector2.zero : gamepad.leftStick.ReadValue();
            if (keyboard != null) {
                if (_locomotion.MoveLeft.IsPressed(keyboard)) movement.x -= 1f;
                if (_locomotion.MoveRight.IsPressed(keyboard)) movement.x += 1f;
                if (_locomotion.MoveForward.IsPressed(keyboard)) movement.y += 1f;
                if (_locomotion.MoveBackward.IsPressed(keyboard)) movement.y -= 1f;
            }
            ReadBinding(InputButtonNames.LeftShift, _locomotion.Sprint, keyboard, null,
                _locomotion.SprintChordBlocker, true);
            ReadBinding(InputButtonNames.LeftControl, _locomotion.Crouch, keyboard, additional: null,
                blocker: _locomotion.CrouchChordBlocker, allowed: !_flightInputEnabled);
            // Raw flight intents. Holding the crouch blocker removes keyboard crouch but not the
            // gamepad east button.
            bool jump = _locomotion.Jump.IsPressed(keyboard) || gamepad?.buttonSouth.isPressed == true;
            bool crouchFlight = (!_locomotion.CrouchChordBlocker.IsPressed(keyboard) &&
                _locomotion.Crouch.IsPressed(keyboard)) || gamepad?.buttonEast.isPressed == true;
            // Up and Down fire only when exactly one of jump or crouch is held; both held gives
            // neither.
            ReadBinding(InputButtonNames.Up, _locomotion.Jump, keyboard, gamepad?.buttonSouth,
                allowed: _flightInputEnabled && jump && !crouchFlight);
            ReadBinding(InputButtonNames.Down, _locomotion.Crouch, keyboard, gamepad?.buttonEast,
                blocker: _locomotion.CrouchChordBlocker, allowed: _flightInputEnabled && crouchFlight && !jump);
            ReadBinding(InputButtonNames.Jump, _locomotion.Jump, keyboard, gamepad?.buttonSouth,
                allowed: !_flightInputEnabled);
            // Counts as axis activity only while flying and only when the two intents differ.
            bool verticalFlight = _flightInputEnabled && jump != crouchFlight;
            horizontalAxis = Mathf.Clamp(movement.x, -1f, 1f);
            verticalAxis = Mathf.Clamp(movement.y, -1f, 1f);
            anyAxisButtonPressed = horizontalAxis != 0f || verticalAxis != 0f || verticalFlight;
            anyKey |= anyAxisButtonPressed;
        }
        /// <summary>
        /// Populates one button from a key pair. Bindings with modifiers or a blocker track their own
        /// held state so a press begins only once; plain bindings read the controls directly.
        /// </summary>
        void ReadBinding(InputButtonNames name, VoxelPlay4KeyPair binding, Keyboard keyboard,
            ButtonControl additional = null, VoxelPlay4KeyPair blocker = default, bool allowed = true) {
            // A disallowed button stays at the None state that ClearState set this frame, and its
            // held flag drops so it restarts cleanly when allowed again.
            if (!allowed) { _boundControlHeld[(int)name] = false; return; }
            // A pressed blocker empties both keyboard controls, so in the tracked path the binding
            // reads as released.
            bool blocked = blocker.IsPressed(keyboard);
            ButtonControl first = blocked ? null : binding.PrimaryControl(keyboard);
            ButtonControl second = blocked ? null : binding.SecondaryControl(keyboard);
            ButtonControl extra = allowed ? additional : null;
            // Plain pairs rely on the devices' own press and release edges.
            if (!binding.RequiresLogicalEdges && !blocker.HasKeys) {
                ReadControl(name, first, second, extra);
                return;
            }
            int bindingIndex = (int)name;
            bool pressed = first?.isPressed == true || second?.isPressed == true ||
                extra?.isPressed == true;
            // A begin comes from the logical state rather than the key's edge. For example, with W
            // held and Ctrl then pressed under a Control requirement, W has no new edge, but
            // pressed turns true with no held flag, giving BeginPress. A press and release within
            // one frame also begins, through wasPressedThisFrame.
            bool pressedThisFrame = !_boundControlHeld[bindingIndex] && (pressed ||
                first?.wasPressedThisFrame == true || second?.wasPressedThisFrame == true ||
                 extra?.wasPressedThisFrame == true);
            // Dropping the modifier, or pressing the blocker while the key stays down, also ends
            // the press here.
            bool releasedThisFrame = !pressed && _boundControlHeld[bindingIndex];
            _boundControlHeld[bindingIndex] = pressed;
            if (pressedThisFrame) buttons[bindingIndex].pressStartTime = Time.time;
            buttons[bindingIndex].pressState =
                pressedThisFrame ? InputButtonPressState.BeginPress :
                releasedThisFrame ? InputButtonPressState.Release :
                pressed ? InputButtonPressState.Pressed :
                InputButtonPressState.None;
            anyKey |= pressedThisFrame || pressed || releasedThisFrame;
        }
        void ReadControl(InputButtonNames name, ButtonControl first, ButtonControl second = null,
            ButtonControl third = null) {
            // Of several controls, any one down keeps the button Pressed; Release needs all of
            // them up. If a press and release both happen within one frame, the result is
            // BeginPress.
            bool beginPress = first?.wasPressedThisFrame == true || second?.wasPressedThisFrame == true ||
                third?.wasPressedThisFrame == true;
            bool pressed = first?.isPressed == true || second?.isPressed == true ||
                third?.isPressed == true;
            bool release = !pressed && (first?.wasReleasedThisFrame == true ||
                second?.wasReleasedThisFrame == true || third?.wasReleasedThisFrame == true);
            if (beginPress) buttons[(int)name].pressStartTime = Time.time;
            buttons[(int)name].pressState =
                beginPress ? InputButtonPressState.BeginPress :
                release ? InputButtonPressState.Release :
                pressed ? InputButtonPressState.Pressed : InputButtonPressState.None;
            anyKey |= beginPress || pressed || release;
        }
        void ReadClick(InputButtonNames name, ButtonControl control, int index) {
            // A press edge arms the button and reports BeginPress.
            if (control.wasPressedThisFrame) {
                _clickArmed[index] = true;
                buttons[(int)name].pressStartTime = Time.time;
                buttons[(int)name].pressState = InputButtonPressState.BeginPress;
            }
            // A release after an armed press reports Release, and in a one-frame tap this replaces
            // the BeginPress set above. A release without an arm reports nothing.
            if (control.wasReleasedThisFrame) {
                if (_clickArmed[index]) buttons[(int)name].pressState = InputButtonPressState.Release;
                _clickArmed[index] = false;
            } else if (!control.wasPressedThisFrame && _clickArmed[index] && control.isPressed) {
                buttons[(int)name].pressState = InputButtonPressState.Pressed;
            } else if (!control.wasPressedThisFrame && !control.isPressed) {
                _clickArmed[index] = false;
            }
            anyKey |= buttons[(int)name].pressState != InputButtonPressState.None;
        }
        void ClearState(bool disarmClicks) {
            if (buttons != null) {
                for (int i = 0; i < buttons.Length; i++)
                    buttons[i].pressState = InputButtonPressState.None;
            }
            // screenPos is kept; the other outputs return to zero or false.
            horizontalAxis = verticalAxis = mouseX = mouseY = mouseScrollWheel = 0f;
            anyAxisButtonPressed = anyKey = false;
            // Only full resets forget clicks and held bindings. Per-frame resets keep them so
            // press tracking spans frames.
            if (disarmClicks) {
                Array.Clear(_clickArmed, 0, _clickArmed.Length);
                Array.Clear(_boundControlHeld, 0, _boundControlHeld.Length);
            }
        }
    }
    /// <summary>Selects the retained player UI and input surfaces for an environment.</summary>
    public static class VoxelPlay4PlayerPresentationPolicy {
        public const string InputResourcePath = "IxdeZa/PlayerInput";
        public const string UiResourcePath = "IxdeZa/NativeUiBridge";
        public static void Apply(VoxelPlayEnvironment environment) {
            // Built-in panels are turned off before the prefabs load, so a missing prefab throws
            // after the environment has already been changed.
            if (environment == null) throw new ArgumentNullException(nameof(environment));
            environment.enableConsole = false;
            environment.enableDebugWindow = false;
            environment.enableInventory = false;
            environment.enableStatusBar = false;
            environment.enableBuildMode = false;
            environment.welcomeMessage = string.Empty;
            environment.UICanvasPrefab = RequiredPrefab<VoxelPlay4IxdeZaUiBridge>(UiResourcePath);
            environment.inputControllerPCPrefab = RequiredPrefab<VoxelPlay4PlayerInput>(InputResourcePath);
            // Mobile platforms get the same keyboard and mouse controller prefab.
            environment.inputControllerMobilePrefab = environment.inputControllerPCPrefab;
        }
        /// <summary>
        /// Throws unless the resource exists and its root carries a T component.
        /// </summary>
        static GameObject RequiredPrefab<T>(string path) where T : Component {
            GameObject prefab = Resources.Load<GameObject>(path);
            if (prefab == null || prefab.GetComponent<T>() == null)
                throw new InvalidOperationException("IxdeZa presentation prefab is missing or invalid: " + path);
            return prefab;
        }
    }
}
