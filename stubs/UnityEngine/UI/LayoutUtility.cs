// Stand-in for UnityEngine.UI.LayoutUtility (the sizes layout elements ask for).
namespace UnityEngine.UI
{
    public static partial class LayoutUtility
    {
        /// <summary>
        /// Takes the largest value over all enabled elements and ignores layoutPriority; Unity uses
        /// only the highest-priority elements that give a non-negative value.
        /// </summary>
        static float Largest(RectTransform rect, System.Func<ILayoutElement, float> pick, float fallback)
        {
            if (rect == null) return 0f;
            float best = fallback;
            foreach (ILayoutElement e in rect.GetComponents<ILayoutElement>())
            {
                if (e is Behaviour b && !b.isActiveAndEnabled) continue;
                float v = pick(e);
                if (v > best) best = v;
            }
            return best;
        }

        public static float GetMinWidth(RectTransform rect) => Largest(rect, e => e.minWidth, 0f);
        public static float GetMinHeight(RectTransform rect) => Largest(rect, e => e.minHeight, 0f);
        public static float GetPreferredWidth(RectTransform rect) => Mathf.Max(GetMinWidth(rect), Largest(rect, e => e.preferredWidth, 0f));
        public static float GetPreferredHeight(RectTransform rect) => Mathf.Max(GetMinHeight(rect), Largest(rect, e => e.preferredHeight, 0f));
        public static float GetFlexibleWidth(RectTransform rect) => Largest(rect, e => e.flexibleWidth, 0f);
        public static float GetFlexibleHeight(RectTransform rect) => Largest(rect, e => e.flexibleHeight, 0f);
        public static float GetPreferredSize(RectTransform rect, int axis) => axis == 0 ? GetPreferredWidth(rect) : GetPreferredHeight(rect);
        public static float GetMinSize(RectTransform rect, int axis) => axis == 0 ? GetMinWidth(rect) : GetMinHeight(rect);
        public static float GetFlexibleSize(RectTransform rect, int axis) => axis == 0 ? GetFlexibleWidth(rect) : GetFlexibleHeight(rect);
    }
}
