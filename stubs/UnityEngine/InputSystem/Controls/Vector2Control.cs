// Stand-in for UnityEngine.InputSystem.Controls.Vector2Control: a 2D value the player sets (Set, or Add
// for per-frame motion that returns to zero), taking effect at the start of the next frame.
namespace UnityEngine.InputSystem.Controls
{
    public partial class Vector2Control : InputControl<Vector2>
    {
        Vector2 m_Value;
        Vector2 m_Pending;
        readonly bool m_ResetEachFrame;

        public Vector2Control() { }

        internal Vector2Control(InputDevice device, string name, bool resetEachFrame)
        {
            m_Device = device;
            this.name = name;
            m_ResetEachFrame = resetEachFrame;
        }

        public override Vector2 ReadValue() => m_Value;

        /// <summary>Sets the value seen from the next frame on.</summary>
        public void Set(Vector2 value) => m_Pending = value;

        /// <summary>Adds to the value of the next frame (motion such as mouse delta and scroll).</summary>
        public void Add(Vector2 value) => m_Pending += value;

        internal void BeginFrame()
        {
            m_Value = m_Pending;
            if (m_ResetEachFrame) m_Pending = Vector2.zero;
        }
    }
}
