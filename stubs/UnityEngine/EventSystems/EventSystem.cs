// Stand-in for UnityEngine.EventSystems.EventSystem: the current selection of the UI.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public partial class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_Systems = new List<EventSystem>();
        GameObject m_Selected;

        public static EventSystem current
        {
            get
            {
                s_Systems.RemoveAll(s => s == null);
                return s_Systems.Count > 0 ? s_Systems[0] : null;
            }
            set
            {
                if (value == null) return;
                s_Systems.Remove(value);
                s_Systems.Insert(0, value);
            }
        }

        public GameObject firstSelectedGameObject { get; set; }
        public bool sendNavigationEvents { get; set; } = true;
        public int pixelDragThreshold { get; set; } = 10;
        public bool alreadySelecting { get; private set; }
        /// <summary>
        /// Always true in this stub. Unity tracks application focus.
        /// </summary>
        public bool isFocused => true;
        public BaseInputModule currentInputModule => GetComponent<BaseInputModule>();
        public GameObject currentSelectedGameObject => m_Selected != null ? m_Selected : null;

        protected override void OnEnable()
        {
            if (!s_Systems.Contains(this)) s_Systems.Add(this);
        }

        protected override void OnDisable() => s_Systems.Remove(this);

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            // A nested selection returns silently in this stub. Unity logs an error when asked to
            // select while already selecting.
            if (alreadySelecting || selected == m_Selected) return;
            alreadySelecting = true;
            try
            {
                GameObject previous = m_Selected;
                m_Selected = selected;
                if (previous != null) ExecuteEvents.Execute(previous, pointer, ExecuteEvents.deselectHandler);
                if (selected != null) ExecuteEvents.Execute(selected, pointer, ExecuteEvents.selectHandler);
            }
            finally { alreadySelecting = false; }
        }

        public bool IsPointerOverGameObject() => IsPointerOverGameObject(-1);

        public bool IsPointerOverGameObject(int pointerId)
        {
            BaseInputModule module = currentInputModule;
            return module != null && module.IsPointerOverGameObject(pointerId);
        }

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            // Results are left in raycaster order in this stub. Unity sorts them afterwards so the
            // topmost hit comes first.
            foreach (BaseRaycaster r in FindObjectsByType<BaseRaycaster>(FindObjectsSortMode.None))
                if (r.isActiveAndEnabled) r.Raycast(eventData, raycastResults);
        }

        public void UpdateModules() { }
    }
}
