// Stand-in for UnityEngine.UI.ScrollRect (a viewport over a content rectangle and its scroll position).
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial class ScrollRect : UIBehaviour, IScrollHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public enum MovementType { Unrestricted = 0, Elastic = 1, Clamped = 2 }
        public enum ScrollbarVisibility { Permanent = 0, AutoHide = 1, AutoHideAndExpandViewport = 2 }

        [Serializable]
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        /// <summary>
        /// The position is stored as a plain number; Unity derives it from the content's bounds in
        /// the viewport and moves the content when it is set.
        /// </summary>
        Vector2 m_Normalized = new Vector2(0f, 1f);

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float elasticity { get; set; } = 0.1f;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar horizontalScrollbar { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility horizontalScrollbarVisibility { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public float horizontalScrollbarSpacing { get; set; }
        public float verticalScrollbarSpacing { get; set; }
        public Vector2 velocity { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();

        public Vector2 normalizedPosition
        {
            get => m_Normalized;
            set
            {
                Vector2 v = new Vector2(Mathf.Clamp01(value.x), Mathf.Clamp01(value.y));
                if (v == m_Normalized) return;
                m_Normalized = v;
                horizontalScrollbar?.SetValueWithoutNotify(v.x);
                verticalScrollbar?.SetValueWithoutNotify(v.y);
                onValueChanged.Invoke(v);
            }
        }

        public float horizontalNormalizedPosition
        {
            get => m_Normalized.x;
            set => normalizedPosition = new Vector2(value, m_Normalized.y);
        }

        public float verticalNormalizedPosition
        {
            get => m_Normalized.y;
            set => normalizedPosition = new Vector2(m_Normalized.x, value);
        }

        public void StopMovement() => velocity = Vector2.zero;
        public virtual void Rebuild(CanvasUpdate executing) { }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive()) return;
            // This scrolls by a fixed fraction of the range; Unity moves the content in pixels by
            // scrollDelta times scrollSensitivity.
            Vector2 delta = data.scrollDelta * scrollSensitivity * 0.01f;
            normalizedPosition = new Vector2(
                horizontal ? m_Normalized.x - delta.x : m_Normalized.x,
                vertical ? m_Normalized.y + delta.y : m_Normalized.y);
        }

        /// <summary>
        /// These are empty; Unity's drag handlers move the content.
        /// </summary>
        public virtual void OnBeginDrag(PointerEventData eventData) { }
        public virtual void OnDrag(PointerEventData eventData) { }
        public virtual void OnEndDrag(PointerEventData eventData) { }
    }
}
