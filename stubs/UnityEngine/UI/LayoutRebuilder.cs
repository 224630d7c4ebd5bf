// Stand-in for UnityEngine.UI.LayoutRebuilder (layout is not computed by the stand-in).
namespace UnityEngine.UI
{
    public partial class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }
}
