// Stand-in for UnityEngine.InputSystem.InputDevice (a device whose controls change at frame start).
namespace UnityEngine.InputSystem
{
    public partial class InputDevice : InputControl
    {
        static int s_NextId;

        public InputDevice()
        {
            deviceId = ++s_NextId;
            m_Device = this;
        }

        public int deviceId { get; }
        public bool added { get; internal set; }
        public bool enabled { get; internal set; } = true;
        public double lastUpdateTime { get; internal set; }
        public bool wasUpdatedThisFrame { get; internal set; }

        /// <summary>
        /// Does nothing here, while Unity's MakeCurrent makes this device the current one of its
        /// type.
        /// </summary>
        public virtual void MakeCurrent() { }

        internal virtual void BeginFrame() { }
    }
}
