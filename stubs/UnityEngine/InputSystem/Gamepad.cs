// Stand-in for UnityEngine.InputSystem.Gamepad (no gamepad is attached: current is null).
namespace UnityEngine.InputSystem
{
    public partial class Gamepad : InputDevice
    {
        public static Gamepad current { get; internal set; }
    }
}
