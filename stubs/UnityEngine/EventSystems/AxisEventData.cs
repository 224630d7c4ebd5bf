// Stand-in for UnityEngine.EventSystems.AxisEventData (a navigation move).
namespace UnityEngine.EventSystems
{
    public partial class AxisEventData : BaseEventData
    {
        public AxisEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 moveVector { get; set; }
        public MoveDirection moveDir { get; set; }
    }
}
