// Stand-in for UnityEngine.UI.RectMask2D (clips children to its rectangle; nothing is drawn).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public partial class RectMask2D : UIBehaviour
    {
        public Vector4 padding { get; set; }
        public Vector2Int softness { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        public Rect canvasRect => rectTransform.rect;
    }
}
