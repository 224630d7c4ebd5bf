// Stand-in for UnityEngine.InputSystem.Controls.ButtonControl: reading a button from a queued state event.
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem.Controls
{
    public partial class ButtonControl
    {
        public bool ReadValueFromEvent(InputEventPtr inputEvent, out float value)
        {
            value = 0f;
            // Only keyboard keys and mouse buttons are read here; a GamepadState or other state
            // gives false, whereas Unity reads any state event in the device's format.
            switch (inputEvent.m_State)
            {
                case KeyboardState ks when this is KeyControl key:
                    value = ks.Get(key.keyCode) ? 1f : 0f;
                    return true;
                case MouseState ms when device is Mouse mouse:
                    if (ReferenceEquals(this, mouse.leftButton)) value = ms.Has(MouseButton.Left) ? 1f : 0f;
                    else if (ReferenceEquals(this, mouse.rightButton)) value = ms.Has(MouseButton.Right) ? 1f : 0f;
                    else if (ReferenceEquals(this, mouse.middleButton)) value = ms.Has(MouseButton.Middle) ? 1f : 0f;
                    else if (ReferenceEquals(this, mouse.forwardButton)) value = ms.Has(MouseButton.Forward) ? 1f : 0f;
                    else if (ReferenceEquals(this, mouse.backButton)) value = ms.Has(MouseButton.Back) ? 1f : 0f;
                    else return false;
                    return true;
                default:
                    return false;
            }
        }
    }
}
