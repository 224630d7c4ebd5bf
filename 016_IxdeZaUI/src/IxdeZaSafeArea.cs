/*
 * Keeps a RectTransform fitted to the screen's safe area. It turns the safe-area rectangle into
 * anchor fractions of the screen size and zeroes the offsets. OnEnable applies the current values
 * once. After that, LateUpdate polls Screen.safeArea and the screen size every frame and calls
 * Apply only when either one differs from the pair last applied. CalculateAnchors is static and
 * has no side effects, so it can be used without the component.
 */
using System;
using UnityEngine;

namespace IxdeZa.UI
{
    public readonly struct IxdeZaSafeAreaAnchors
    {
        public IxdeZaSafeAreaAnchors(Vector2 minimum, Vector2 maximum)
        {
            Minimum = minimum;
            Maximum = maximum;
        }

        public Vector2 Minimum { get; }

        public Vector2 Maximum { get; }
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public sealed class IxdeZaSafeArea : MonoBehaviour
    {
        private RectTransform _rectTransform;
        private Rect _lastSafeArea;
        private Vector2 _lastScreenSize;

        private void OnEnable()
        {
            _rectTransform = GetComponent<RectTransform>();
            ApplyCurrent();
        }

        private void LateUpdate()
        {
            Rect safeArea = Screen.safeArea;
            var screenSize = new Vector2(Screen.width, Screen.height);
            // When nothing has changed, reapplying would only rewrite the same anchors, so the
            // frame is skipped.
            if (safeArea == _lastSafeArea && screenSize == _lastScreenSize)
            {
                return;
            }

            Apply(safeArea, screenSize);
        }

        public void Apply(Rect safeArea, Vector2 screenSize)
        {
            // Apply is public and can run before OnEnable has cached the transform.
            if (_rectTransform == null)
            {
                _rectTransform = GetComponent<RectTransform>();
            }

            IxdeZaSafeAreaAnchors anchors = CalculateAnchors(safeArea, screenSize);
            _rectTransform.anchorMin = anchors.Minimum;
            _rectTransform.anchorMax = anchors.Maximum;
            _rectTransform.offsetMin = Vector2.zero;
            _rectTransform.offsetMax = Vector2.zero;
            // These are stored so that LateUpdate stays idle until the safe area or screen size
            // changes again.
            _lastSafeArea = safeArea;
            _lastScreenSize = screenSize;
        }

        public static IxdeZaSafeAreaAnchors CalculateAnchors(
            Rect safeArea,
            Vector2 screenSize)
        {
            if (screenSize.x <= 0f || screenSize.y <= 0f)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(screenSize),
                    "Screen dimensions must be positive.");
            }

            // Example: a 1920x1080 screen with a safe area of x 60..1860 and y 0..1040 gives a
            // minimum of (0.03125, 0) and a maximum of (0.96875, about 0.963). Clamping keeps a
            // safe area larger than the screen within 0..1.
            var minimum = new Vector2(
                Mathf.Clamp01(safeArea.xMin / screenSize.x),
                Mathf.Clamp01(safeArea.yMin / screenSize.y));
            var maximum = new Vector2(
                Mathf.Clamp01(safeArea.xMax / screenSize.x),
                Mathf.Clamp01(safeArea.yMax / screenSize.y));
            return new IxdeZaSafeAreaAnchors(minimum, maximum);
        }

        private void ApplyCurrent()
        {
            // Returns quietly instead of reaching the exception in CalculateAnchors.
            if (Screen.width <= 0 || Screen.height <= 0)
            {
                return;
            }

            Apply(Screen.safeArea, new Vector2(Screen.width, Screen.height));
        }
    }
}
