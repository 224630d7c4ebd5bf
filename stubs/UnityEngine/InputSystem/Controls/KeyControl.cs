// Stand-in for UnityEngine.InputSystem.Controls.KeyControl (a keyboard key).
namespace UnityEngine.InputSystem.Controls
{
    public partial class KeyControl : ButtonControl
    {
        internal KeyControl(InputDevice device, Key key) : base(device, key.ToString())
        {
            keyCode = key;
        }

        public Key keyCode { get; }
        /// <summary>
        /// Gives the Key value, not Unity's platform scan code.
        /// </summary>
        public int scanCode => (int)keyCode;
    }
}
