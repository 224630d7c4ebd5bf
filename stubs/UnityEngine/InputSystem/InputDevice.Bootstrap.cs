// Stand-in for UnityEngine.InputSystem.InputDevice.description: the device's origin (the player's
// standard input) and its class, the device's type name.
using UnityEngine.InputSystem.Layouts;

namespace UnityEngine.InputSystem
{
    public partial class InputDevice
    {
        public InputDeviceDescription description => new InputDeviceDescription { interfaceName = "StandardInput", deviceClass = GetType().Name, product = name };
    }
}
