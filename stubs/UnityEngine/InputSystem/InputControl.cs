// Stand-in for UnityEngine.InputSystem.InputControl (a named control of a device).
namespace UnityEngine.InputSystem
{
    public abstract partial class InputControl
    {
        internal InputDevice m_Device;

        protected InputControl() { }

        public string name { get; protected set; } = "";
        /// <summary>
        /// Always the name here; Unity's displayName can be a friendlier label.
        /// </summary>
        public string displayName => name;
        public string shortDisplayName => name;
        public string path => m_Device == null || ReferenceEquals(m_Device, this) ? "/" + name : "/" + m_Device.name + "/" + name;
        public InputDevice device => m_Device;

        public virtual bool IsPressed(float buttonPressPoint = 0f) => false;
        public virtual object ReadValueAsObject() => null;
        public override string ToString() => path;
    }
}
