// Stand-in for UnityEngine.UI.AspectRatioFitter: keeps its settings; sizes are not driven since
// nothing is drawn.
namespace UnityEngine.UI
{
    public partial class AspectRatioFitter : UnityEngine.EventSystems.UIBehaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }

        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get; set; } = 1f;
    }
}
