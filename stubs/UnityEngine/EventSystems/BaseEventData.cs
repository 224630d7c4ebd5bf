// Stand-in for UnityEngine.EventSystems.BaseEventData (an event passed to UI handlers).
namespace UnityEngine.EventSystems
{
    public partial class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { currentEventSystem = eventSystem; }

        public EventSystem currentEventSystem { get; }
        public bool used { get; private set; }
        public GameObject selectedObject
        {
            get => currentEventSystem != null ? currentEventSystem.currentSelectedGameObject : null;
            set { if (currentEventSystem != null) currentEventSystem.SetSelectedGameObject(value); }
        }
        public virtual void Use() => used = true;
        public virtual void Reset() => used = false;
    }
}
