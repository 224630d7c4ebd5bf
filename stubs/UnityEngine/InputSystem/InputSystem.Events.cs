// Stand-in for UnityEngine.InputSystem.InputSystem: queued state events and settings. A queued state
// replaces the device's held keys/buttons at the next update (the start of the next frame).
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public static partial class InputSystem
    {
        static readonly List<KeyValuePair<InputDevice, InputEventPtr>> s_Queued = new List<KeyValuePair<InputDevice, InputEventPtr>>();
        static InputSettings s_Settings;

        public static event Action<InputEventPtr, InputDevice> onEvent;

        public static InputSettings settings
        {
            get => s_Settings ?? (s_Settings = ScriptableObject.CreateInstance<InputSettings>());
            set => s_Settings = value;
        }

        public static void QueueStateEvent<TState>(InputDevice device, TState state, double time = -1) where TState : struct, IInputStateTypeInfo
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            // This stub drops the event while the application is unfocused and
            // Application.InputDevicesFollowFocus is set; Unity queues it regardless and applies
            // focus rules at update.
            if (!Application.isFocused && Application.InputDevicesFollowFocus) return;
            s_Queued.Add(new KeyValuePair<InputDevice, InputEventPtr>(device, new InputEventPtr(state, device.deviceId, false, time < 0 ? Time.realtimeSinceStartupAsDouble : time)));
        }

        public static void QueueDeltaStateEvent<TDelta>(InputControl control, TDelta delta, double time = -1) where TDelta : struct
        {
            if (control?.device == null) throw new ArgumentNullException(nameof(control));
            s_Queued.Add(new KeyValuePair<InputDevice, InputEventPtr>(control.device, new InputEventPtr(delta, control.device.deviceId, true, time < 0 ? Time.realtimeSinceStartupAsDouble : time)));
        }

        /// <summary>Applies queued events now (Unity's manual update).</summary>
        public static void Update()
        {
            ProcessQueued();
            RaiseAfterUpdate();
        }

        static void ProcessQueued()
        {
            if (s_Queued.Count == 0) return;
            var batch = s_Queued.ToArray();
            s_Queued.Clear();
            foreach (var kv in batch)
            {
                InputDevice device = kv.Key;
                InputEventPtr ptr = kv.Value;
                try { onEvent?.Invoke(ptr, device); }
                catch (Exception e) { Debug.LogException(e); }
                if (ptr.handled) continue;
                // Only keyboard and mouse states reach a device; a GamepadState or any other
                // queued state or delta is dropped after onEvent, where Unity writes it into the
                // device.
                switch (ptr.m_State)
                {
                    case KeyboardState ks when device is Keyboard k:
                        k.SetKeys(ks.m_Keys);
                        break;
                    case MouseState ms when device is Mouse m:
                        m.position.Set(ms.position);
                        m.delta.Add(ms.delta);
                        m.scroll.Add(ms.scroll);
                        m.leftButton.SetPending(ms.Has(MouseButton.Left));
                        m.rightButton.SetPending(ms.Has(MouseButton.Right));
                        m.middleButton.SetPending(ms.Has(MouseButton.Middle));
                        m.forwardButton.SetPending(ms.Has(MouseButton.Forward));
                        m.backButton.SetPending(ms.Has(MouseButton.Back));
                        break;
                }
            }
        }
    }
}
