// Stand-in for UnityEngine.InputSystem.LowLevel.GamepadState (a gamepad's sticks, triggers and buttons, as queued in a state event).
namespace UnityEngine.InputSystem.LowLevel
{
    public partial struct GamepadState : IInputStateTypeInfo
    {
        public uint buttons;
        public Vector2 leftStick;
        public Vector2 rightStick;
        public float leftTrigger;
        public float rightTrigger;

        public static Utilities.FourCC Format => new Utilities.FourCC('G', 'P', 'A', 'D');
        public Utilities.FourCC format => Format;
    }
}
