// Stand-in for UnityEngine.InputSystem.InputSystem: the devices (a keyboard and a mouse are attached at
// start), updated at the start of every frame of the player loop.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public static partial class InputSystem
    {
        static readonly List<InputDevice> s_Devices = new List<InputDevice>();
        static bool s_DefaultsAdded;

        public static IReadOnlyList<InputDevice> devices
        {
            get
            {
                EnsureDefaultDevices();
                return s_Devices.AsReadOnly();
            }
        }

        internal static void EnsureDefaultDevices()
        {
            if (s_DefaultsAdded) return;
            s_DefaultsAdded = true;
            AddDevice(new Keyboard());
            AddDevice(new Mouse());
        }

        /// <summary>
        /// The name argument is ignored in this stub, so the device keeps its own name; the Input
        /// System gives the added device that name.
        /// </summary>
        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice, new()
        {
            EnsureDefaultDevices();
            var device = new TDevice();
            AddDevice(device);
            return device;
        }

        public static void AddDevice(InputDevice device)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (device.added) return;
            s_Devices.Add(device);
            device.added = true;
            device.MakeCurrent();
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (device == null || !s_Devices.Remove(device)) return;
            device.added = false;
            if (ReferenceEquals(Keyboard.current, device)) Keyboard.current = (Keyboard)s_Devices.FindLast(d => d is Keyboard);
            if (ReferenceEquals(Mouse.current, device)) Mouse.current = (Mouse)s_Devices.FindLast(d => d is Mouse);
        }

        public static void EnableDevice(InputDevice device) => device.enabled = true;
        public static void DisableDevice(InputDevice device) => device.enabled = false;

        /// <summary>
        /// Only device names are compared here; the Input System also matches a device by its
        /// layout.
        /// </summary>
        public static InputDevice GetDevice(string nameOrLayout)
        {
            foreach (InputDevice d in devices)
                if (string.Equals(d.name, nameOrLayout, StringComparison.OrdinalIgnoreCase)) return d;
            return null;
        }

        public static TDevice GetDevice<TDevice>() where TDevice : InputDevice
        {
            foreach (InputDevice d in devices)
                if (d is TDevice t) return t;
            return null;
        }

        // Fresh devices for a reset engine (tests).
        internal static void ResetDevices()
        {
            foreach (InputDevice d in s_Devices) d.added = false;
            s_Devices.Clear();
            s_Queued.Clear();
            s_DefaultsAdded = false;
            Keyboard.current = null;
            Mouse.current = null;
        }

        internal static void BeginFrame()
        {
            EnsureDefaultDevices();
            ProcessQueued();
            foreach (InputDevice d in s_Devices.ToArray())
            {
                if (!d.enabled) continue;
                d.BeginFrame();
                d.lastUpdateTime = Time.realtimeSinceStartupAsDouble;
            }
            RaiseAfterUpdate();
        }
    }
}
