// Stand-in for UnityEngine.UI.Graphic.GetPixelAdjustedRect: with nothing drawn there are no pixels
// to snap to, so it is the rect of the graphic's RectTransform.
namespace UnityEngine.UI
{
    public abstract partial class Graphic
    {
        public Rect GetPixelAdjustedRect()
        {
            return rectTransform != null ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
        }
    }
}
