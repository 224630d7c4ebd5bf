// Stand-in for UnityEngine.UI.ToggleGroup (at most one toggle on).
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial class ToggleGroup : UIBehaviour
    {
        readonly List<Toggle> m_Toggles = new List<Toggle>();

        public bool allowSwitchOff { get; set; }

        internal void RegisterToggle(Toggle toggle)
        {
            if (!m_Toggles.Contains(toggle)) m_Toggles.Add(toggle);
        }

        internal void UnregisterToggle(Toggle toggle) => m_Toggles.Remove(toggle);

        internal int ActiveToggleCount() => m_Toggles.Count(t => t != null && t.isOn);

        /// <summary>
        /// There is no membership check; Unity throws ArgumentException when the toggle is not in
        /// this group.
        /// </summary>
        public void NotifyToggleOn(Toggle toggle, bool sendCallback = true)
        {
            foreach (Toggle t in m_Toggles.ToArray())
            {
                if (t == toggle || t == null) continue;
                if (sendCallback) t.isOn = false;
                else t.SetIsOnWithoutNotify(false);
            }
        }

        public bool AnyTogglesOn() => ActiveToggleCount() > 0;
        public IEnumerable<Toggle> ActiveToggles() => m_Toggles.Where(t => t != null && t.isOn);
        public Toggle GetFirstActiveToggle() => ActiveToggles().FirstOrDefault();

        public void SetAllTogglesOff(bool sendCallback = true)
        {
            bool old = allowSwitchOff;
            allowSwitchOff = true;
            foreach (Toggle t in m_Toggles.ToArray())
            {
                if (sendCallback) t.isOn = false;
                else t.SetIsOnWithoutNotify(false);
            }
            allowSwitchOff = old;
        }
    }
}
