// Stand-in for UnityEngine.InputSystem.Controls.ButtonControl: pressed now, pressed or released this
// frame. The player sets it with Press/Release/Tap (stand-in members); the state applies from the
// start of the next frame.
namespace UnityEngine.InputSystem.Controls
{
    public partial class ButtonControl : InputControl<float>
    {
        bool m_Pressed;
        bool m_Previous;
        bool m_Pending;
        bool m_ReleaseAfterFrame;

        public ButtonControl() { }

        internal ButtonControl(InputDevice device, string name)
        {
            m_Device = device;
            this.name = name;
        }

        public float pressPoint { get; set; } = -1f;
        public static float s_GlobalDefaultButtonPressPoint = 0.5f;

        public virtual bool isPressed => m_Pressed;
        public virtual bool wasPressedThisFrame => m_Pressed && !m_Previous;
        public virtual bool wasReleasedThisFrame => !m_Pressed && m_Previous;
        internal bool WasPressedLastFrame => m_Previous;

        public override float ReadValue() => isPressed ? 1f : 0f;
        public override bool IsPressed(float buttonPressPoint = 0f) => isPressed;

        /// <summary>Holds the button down from the next frame on.</summary>
        public void Press() { m_Pending = true; m_ReleaseAfterFrame = false; }

        /// <summary>Lets the button go from the next frame on.</summary>
        public void Release() { m_Pending = false; m_ReleaseAfterFrame = false; }

        /// <summary>Presses the button for one frame.</summary>
        public void Tap() { m_Pending = true; m_ReleaseAfterFrame = true; }

        internal void SetPending(bool pressed) { m_Pending = pressed; m_ReleaseAfterFrame = false; }

        internal void BeginFrame()
        {
            m_Previous = m_Pressed;
            m_Pressed = m_Pending;
            if (m_ReleaseAfterFrame)
            {
                m_Pending = false;
                m_ReleaseAfterFrame = false;
            }
        }
    }
}
