// Stand-in for UnityEngine.InputSystem.Gamepad: the left stick and the south/east face buttons.
// No gamepad is attached in the stand-in (Gamepad.current stays null), so these stay at rest.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public partial class Gamepad
    {
        Vector2Control m_LeftStick;
        ButtonControl m_ButtonSouth, m_ButtonEast;

        public Vector2Control leftStick => m_LeftStick ??= new Vector2Control(this, "leftStick", false);
        public ButtonControl buttonSouth => m_ButtonSouth ??= new ButtonControl(this, "buttonSouth");
        public ButtonControl buttonEast => m_ButtonEast ??= new ButtonControl(this, "buttonEast");
    }
}
