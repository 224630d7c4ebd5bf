// Stand-in for UnityEngine.InputSystem.LowLevel.InputEventPtr (a queued input event: a state for a device).
namespace UnityEngine.InputSystem.LowLevel
{
    public partial struct InputEventPtr
    {
        internal readonly object m_State;
        internal readonly int m_DeviceId;
        readonly bool m_Delta;

        internal InputEventPtr(object state, int deviceId, bool delta, double time)
        {
            m_State = state;
            m_DeviceId = deviceId;
            m_Delta = delta;
            this.time = time;
            handled = false;
        }

        public bool valid => m_State != null;
        public int deviceId => m_DeviceId;
        /// <summary>
        /// Time and handled are stored in this struct, so a change made through one copy is not
        /// seen by other copies, unlike the Input System, where they live in shared event memory.
        /// </summary>
        public double time { get; set; }
        public bool handled { get; set; }
        public Utilities.FourCC type => m_Delta ? DeltaStateEvent.Type : StateEvent.Type;

        public bool IsA<TOtherEvent>() where TOtherEvent : struct, IInputEventTypeInfo
            => valid && (int)default(TOtherEvent).typeStatic == (int)type;
    }
}
