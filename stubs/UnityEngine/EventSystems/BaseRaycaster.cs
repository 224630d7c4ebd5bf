// Stand-in for UnityEngine.EventSystems.BaseRaycaster (finds what a pointer is over).
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract partial class BaseRaycaster : UIBehaviour
    {
        public virtual Camera eventCamera => null;
        public virtual int sortOrderPriority => int.MinValue;
        public virtual int renderOrderPriority => int.MinValue;
        /// <summary>
        /// Adds no results in this stub. In Unity, Raycast and eventCamera are abstract, so each
        /// raycaster supplies its own.
        /// </summary>
        public virtual void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList) { }
    }
}
