// Stand-in for UnityEngine.InputSystem.LowLevel.MouseState (a mouse's position, motion and buttons).
namespace UnityEngine.InputSystem.LowLevel
{
    public partial struct MouseState : IInputStateTypeInfo
    {
        public Vector2 position;
        public Vector2 delta;
        public Vector2 scroll;
        public ushort buttons;
        public ushort displayIndex;
        public ushort clickCount;

        public static Utilities.FourCC Format => new Utilities.FourCC('M', 'O', 'U', 'S');
        public Utilities.FourCC format => Format;

        public MouseState WithButton(MouseButton button, bool state = true)
        {
            int bit = 1 << (int)button;
            if (state) buttons |= (ushort)bit;
            else buttons &= (ushort)~bit;
            return this;
        }

        internal bool Has(MouseButton button) => (buttons & (1 << (int)button)) != 0;
    }
}
