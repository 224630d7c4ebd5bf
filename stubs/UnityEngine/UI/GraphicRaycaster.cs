// Stand-in for UnityEngine.UI.GraphicRaycaster: finds the graphics under a screen point by their rectangles.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public partial class GraphicRaycaster : BaseRaycaster
    {
        public enum BlockingObjects { None = 0, TwoD = 1, ThreeD = 2, All = 3 }

        public bool ignoreReversedGraphics { get; set; } = true;
        public BlockingObjects blockingObjects { get; set; }
        public LayerMask blockingMask { get; set; } = -1;

        public override Camera eventCamera
        {
            get
            {
                Canvas c = GetComponent<Canvas>();
                return c == null || c.renderMode == RenderMode.ScreenSpaceOverlay ? null : c.worldCamera;
            }
        }

        /// <summary>
        /// Unlike Unity, blockingObjects and ignoreReversedGraphics are ignored, and depth is the
        /// graphic's index among the children rather than its draw depth.
        /// </summary>
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            Graphic[] graphics = GetComponentsInChildren<Graphic>();
            for (int i = graphics.Length - 1; i >= 0; i--)
            {
                Graphic g = graphics[i];
                if (!g.raycastTarget || !g.isActiveAndEnabled || g.rectTransform == null) continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, eventData.position, eventCamera)) continue;
                resultAppendList.Add(new RaycastResult { gameObject = g.gameObject, module = this, depth = i, screenPosition = eventData.position });
            }
        }
    }
}
