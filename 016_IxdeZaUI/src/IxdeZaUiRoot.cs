/*
 * Builds a screen-space overlay canvas. Create makes a GameObject with a Canvas, CanvasScaler,
 * GraphicRaycaster and this component, and parents it if a parent is given. Initialize then
 * configures the canvas and scaler, loads the body font, applies the UI scale, and adds a
 * full-stretch "Safe Area" child that carries IxdeZaSafeArea. The properties stay null until
 * Initialize has run.
 */
using UnityEngine;
using UnityEngine.UI;

namespace IxdeZa.UI
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster))]
    public sealed class IxdeZaUiRoot : MonoBehaviour
    {
        public static readonly Vector2 ReferenceResolution = new Vector2(1920f, 1080f);

        public Canvas Canvas { get; private set; }

        public CanvasScaler CanvasScaler { get; private set; }

        public RectTransform SafeArea { get; private set; }

        public Font BodyFont { get; private set; }

        public float UiScale { get; private set; }

        public static IxdeZaUiRoot Create(Transform parent = null, float uiScale = 1f)
        {
            var gameObject = new GameObject(
                "IxdeZa UI",
                typeof(RectTransform),
                typeof(Canvas),
                typeof(CanvasScaler),
                typeof(GraphicRaycaster),
                typeof(IxdeZaUiRoot));
            if (parent != null)
            {
                // Passing false keeps the new object's local values instead of preserving its
                // world position.
                gameObject.transform.SetParent(parent, false);
            }

            var root = gameObject.GetComponent<IxdeZaUiRoot>();
            root.Initialize(uiScale);
            return root;
        }

        public void SetUiScale(float uiScale)
        {
            // Example: 1.25 gives a reference of 1536x864, so everything draws 25% larger. A value
            // of 2 is clamped to 1.5, which gives 1280x720.
            float resolvedScale = Mathf.Clamp(uiScale, 0.75f, 1.5f);
            UiScale = resolvedScale;
            // A larger interface scale occupies more space by lowering the effective reference width.
            CanvasScaler.referenceResolution = ReferenceResolution / resolvedScale;
        }

        private void Initialize(float uiScale)
        {
            Canvas = GetComponent<Canvas>();
            Canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            Canvas.pixelPerfect = false;

            CanvasScaler = GetComponent<CanvasScaler>();
            CanvasScaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            CanvasScaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // 0.5 weighs screen width and height equally, so aspect ratios other than 16:9 are not
            // scaled by one axis alone.
            CanvasScaler.matchWidthOrHeight = 0.5f;
            CanvasScaler.referencePixelsPerUnit = 100f;
            BodyFont = IxdeZaUiTheme.LoadBodyFont();
            // This must come after the scaler is fetched, because SetUiScale writes its reference
            // resolution.
            SetUiScale(uiScale);

            var safeAreaObject = new GameObject(
                "Safe Area",
                typeof(RectTransform),
                typeof(IxdeZaSafeArea));
            SafeArea = safeAreaObject.GetComponent<RectTransform>();
            SafeArea.SetParent(transform, false);
            SafeArea.anchorMin = Vector2.zero;
            SafeArea.anchorMax = Vector2.one;
            SafeArea.offsetMin = Vector2.zero;
            SafeArea.offsetMax = Vector2.zero;
        }
    }
}
