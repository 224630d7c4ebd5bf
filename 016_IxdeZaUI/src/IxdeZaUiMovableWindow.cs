using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace IxdeZa.UI
{
    /// <summary>
    /// Makes a system window grabbable by its header and gives it a PIN toggle. Closing an
    /// unpinned window drops its drag offset; a pinned window holds its place, which is stored in
    /// the player prefs and so survives scenes and boots.
    ///
    /// The window is moved through `localPosition`. Running late in the frame, `LateUpdate`
    /// re-applies the placement after layout has written the window's position, and takes any
    /// such new position as the base the offset acts on.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public sealed class IxdeZaUiMovableWindow : MonoBehaviour
    {
        /// <summary>
        /// Keys are this prefix + id + ".pinned", ".x" or ".y". Save, Setup and ForgetPinned must
        /// all use the same suffixes, or a saved pin is lost or can't be forgotten.
        /// </summary>
        private const string PrefsPrefix = "IxdeZa.UiWindow.";

        /// <summary>
        /// How much of a window's header the drag handle covers, unless a board overrides it.
        /// </summary>
        public const float DefaultHandleHeight = 44f;

        /// <summary>
        /// The pin's height is this value at most. Setup shrinks it for short headers.
        /// </summary>
        private const float PinWidth = 74f;
        private const float PinHeight = 28f;
        private const float PinGap = 6f;

        /// <summary>Pixels of the window kept inside the canvas while dragging or pinned.</summary>
        private const float KeepOnScreen = 48f;

        private RectTransform _window;
        private string _id;
        private bool _vietnamese;

        /// <summary>
        /// _pinnedAt is a fraction of the parent rect measured from its xMin/yMin, not pixels.
        /// (0.5, 0.5) is the parent's centre, which is also the default when nothing was saved.
        /// </summary>
        private bool _pinned;
        private Vector2 _pinnedAt;

        /// <summary>Transient drag offset in design pixels (never saved).</summary>
        private Vector2 _offset;

        /// <summary>The window's in-scene position; `_offset`/`_pinnedAt` act relative to it.</summary>
        private Vector3 _base;
        /// <summary>
        /// The last position Apply wrote. If the window's position differs from it, something else
        /// moved the window.
        /// </summary>
        private Vector3 _lastApplied;
        private bool _hasApplied;

        /// <summary>
        /// Set only by a left-button drag whose pointer maps into the parent. Move ignores events
        /// while it is false.
        /// </summary>
        private bool _dragging;
        private Vector2 _dragFrom;

        private Button _pinButton;
        private Image _pinImage;
        private Text _pinLabel;

        public string Id
        {
            get { return _id; }
        }

        public bool Pinned
        {
            get { return _pinned; }
        }

        public Vector2 Offset
        {
            get { return _offset; }
        }

        /// <summary>
        /// Makes `window` movable/pinnable under the stable name `id`. Safe to call every time the
        /// window is rebuilt; an existing component on the same rect is reused.
        /// </summary>
        public static IxdeZaUiMovableWindow Attach(
            RectTransform window,
            string id,
            bool vietnamese,
            float handleHeight = DefaultHandleHeight)
        {
            if (window == null)
            {
                throw new ArgumentNullException("window");
            }

            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentException("A movable window needs a name.", "id");
            }

            IxdeZaUiMovableWindow component = window.GetComponent<IxdeZaUiMovableWindow>();
            if (component == null)
            {
                component = window.gameObject.AddComponent<IxdeZaUiMovableWindow>();
            }

            component.Setup(window, id, vietnamese, handleHeight);
            return component;
        }

        /// <summary>Drops a saved pin so the window opens back at its authored place.</summary>
        public static void ForgetPinned(string id)
        {
            PlayerPrefs.DeleteKey(PrefsPrefix + id + ".pinned");
            PlayerPrefs.DeleteKey(PrefsPrefix + id + ".x");
            PlayerPrefs.DeleteKey(PrefsPrefix + id + ".y");
        }

        private void Setup(RectTransform window, string id, bool vietnamese, float handleHeight)
        {
            _window = window;
            _id = id;
            _vietnamese = vietnamese;

            _pinned = PlayerPrefs.GetInt(PrefsPrefix + id + ".pinned", 0) == 1;
            _pinnedAt = new Vector2(
                PlayerPrefs.GetFloat(PrefsPrefix + id + ".x", 0.5f),
                PlayerPrefs.GetFloat(PrefsPrefix + id + ".y", 0.5f));
            // Clearing _hasApplied makes the next Apply take the window's current position as its
            // base.
            _offset = Vector2.zero;
            _hasApplied = false;

            // Attach may run on every rebuild, so the handle and pin from an earlier Setup are
            // removed here. Both are found by name, so these names must stay in step with the ones
            // created below.
            Transform existingHandle = window.Find("WindowMoveHandle");
            if (existingHandle != null)
            {
                DestroyNow(existingHandle.gameObject);
            }

            Transform existingPin = window.Find("WindowPin");
            if (existingPin != null)
            {
                DestroyNow(existingPin.gameObject);
            }

            var handleGo = new GameObject(
                "WindowMoveHandle",
                typeof(RectTransform),
                typeof(Image),
                typeof(LayoutElement),
                typeof(Handle))
            {
                layer = window.gameObject.layer
            };
            // Without this, a layout group on the window would size and place the handle like any
            // content child.
            handleGo.GetComponent<LayoutElement>().ignoreLayout = true;

            var handle = (RectTransform)handleGo.transform;
            handle.SetParent(window, false);
            // As first sibling the handle draws and raycasts beneath the other children, so header
            // buttons above it still get their clicks.
            handle.SetAsFirstSibling();
            handle.anchorMin = new Vector2(0f, 1f);
            handle.anchorMax = Vector2.one;
            handle.pivot = new Vector2(0.5f, 1f);
            handle.anchoredPosition = Vector2.zero;
            handle.sizeDelta = new Vector2(0f, handleHeight);

            // The handle paints nothing — it only has to receive the drag.
            Image handleImage = handleGo.GetComponent<Image>();
            handleImage.color = Color.clear;
            handleImage.raycastTarget = true;

            handleGo.GetComponent<Handle>().Owner = this;

            // The free space is measured before the new pin exists, so the scan below never counts
            // the pin itself.
            float width = window.rect.width;
            float rightmostFree = RightmostFreeX(window, handleHeight);
            // Example: the default handle of 44 gives min(28, 34) = 28. A 24 handle gives max(20,
            // 14) = 20.
            float pinHeight = Mathf.Min(
                PinHeight,
                Mathf.Max(20f, handleHeight - 10f));

            _pinButton = IxdeZaStationUi.Button(
                window,
                "WindowPin",
                string.Empty,
                14,
                0f,
                0f,
                PinWidth,
                pinHeight,
                TogglePin);

            var pinTransform = (RectTransform)_pinButton.transform;
            pinTransform.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;

            // Pinned to the header's top-right corner, left of the close button.
            pinTransform.pivot = pinTransform.anchorMin = pinTransform.anchorMax = new Vector2(1f, 1f);
            // Example: width 400 and free edge 360 give x = -40 - 6 = -46. The y value centres the
            // pin in the band: (44 - 28) / 2 = 8 down.
            pinTransform.anchoredPosition = new Vector2(
                -(width - rightmostFree) - PinGap,
                -(handleHeight - pinHeight) * 0.5f);

            _pinImage = _pinButton.GetComponent<Image>();
            _pinLabel = _pinButton.GetComponentInChildren<Text>();
            if (_pinLabel != null)
            {
                _pinLabel.name = "WindowPinLabel";
            }

            ShowPin();
        }

        /// <summary>
        /// Left edge, inside the window, of the leftmost control in the right half of the header
        /// band: the pin must not cover the close button. Controls lower in the window (tabs,
        /// board toolbars, attachment rows) are not header and must not pull the pin in.
        /// `width - 10` when the header is clear.
        /// </summary>
        private static float RightmostFreeX(RectTransform window, float handleHeight)
        {
            float width = window.rect.width;
            float limit = width - 10f;
            // A window not laid out yet (width under 1) skips the scan, because every button would
            // look like it sits at the origin.
            if (width < 1f)
            {
                return limit;
            }

            var corners = new Vector3[4];
            foreach (Button button in window.GetComponentsInChildren<Button>(true))
            {
                var rect = (RectTransform)button.transform;
                if (rect == window || rect.name == "WindowPin")
                {
                    continue;
                }

                rect.GetWorldCorners(corners);
                // corners[0] is the bottom-left and corners[2] the top-right, taken into the
                // window's local space.
                Vector3 local0 = window.InverseTransformPoint(corners[0]);
                Vector3 local2 = window.InverseTransformPoint(corners[2]);
                Rect box = window.rect;

                float left = local0.x - box.xMin;
                // This is the distance from the window's top down to the button's top. The band
                // check allows a 2-pixel overhang above the window.
                float topGap = box.yMax - local2.y;

                // Only controls that belong to the header band.
                if (topGap < -2f || topGap > handleHeight)
                {
                    continue;
                }

                // Right-anchored header controls (close) sit in the right half; the middle is
                // filter and add buttons, which must not be covered.
                if (left < width * 0.5f)
                {
                    continue;
                }

                limit = Mathf.Min(limit, left);
            }

            return limit;
        }

        private void TogglePin()
        {
            _pinned = !_pinned;
            if (_pinned)
            {
                // The pin is stored as a fraction so it lands in the same relative place when the
                // parent is a different size.
                _pinnedAt = CurrentFraction();
            }
            else
            {
                // Unpinning also drops the drag offset, so the window falls back to its base
                // position.
                _offset = Vector2.zero;
            }

            Save();
            ShowPin();
            Apply();
        }

        private void ShowPin()
        {
            if (_pinLabel != null)
            {
                _pinLabel.text = _pinned
                    ? (_vietnamese ? "ĐÃ GHIM" : "PINNED")
                    : (_vietnamese ? "GHIM" : "PIN");
                _pinLabel.color = _pinned ? IxdeZaUiTheme.Gold : IxdeZaUiTheme.TextPrimary;
            }

            if (_pinImage != null)
            {
                Color fill = IxdeZaUiTheme.SurfaceRaised;
                if (_pinned)
                {
                    fill = Color.Lerp(fill, IxdeZaUiTheme.Gold, 0.25f);
                }

                _pinImage.color = fill;
            }
        }

        private void Save()
        {
            PlayerPrefs.SetInt(PrefsPrefix + _id + ".pinned", _pinned ? 1 : 0);
            PlayerPrefs.SetFloat(PrefsPrefix + _id + ".x", _pinnedAt.x);
            PlayerPrefs.SetFloat(PrefsPrefix + _id + ".y", _pinnedAt.y);
            // Writes the prefs to disk now, rather than waiting for a normal quit.
            PlayerPrefs.Save();
        }

        private Vector2 CurrentFraction()
        {
            var parent = _window.parent as RectTransform;
            if (parent == null)
            {
                // With no parent to measure against, the position falls back to the centre
                // fraction.
                return new Vector2(0.5f, 0.5f);
            }

            Rect rect = parent.rect;
            Vector3 p = _window.localPosition;
            return new Vector2(
                rect.width > 1f ? (p.x - rect.xMin) / rect.width : 0.5f,
                rect.height > 1f ? (p.y - rect.yMin) / rect.height : 0.5f);
        }

        // --- placement ---

        private void OnDisable()
        {
            // Open/close resets the offset: a closed window reappears where it always belonged.
            _dragging = false;
            _offset = Vector2.zero;

            // Restores the base only if nothing moved the window since the last Apply. A position
            // set by layout in between is left as it is.
            if (_window != null && _hasApplied && _window.localPosition == _lastApplied)
            {
                _window.localPosition = _base;
            }

            _hasApplied = false;
        }

        private void LateUpdate()
        {
            Apply();
        }

        /// <summary>
        /// Puts the window in its current placement: the saved spot while pinned, the in-scene
        /// place plus the drag offset otherwise — always clamped back on screen.
        /// </summary>
        private void Apply()
        {
            if (_window == null)
            {
                return;
            }

            Vector3 current = _window.localPosition;
            if (!_hasApplied || current != _lastApplied)
            {
                // The window was moved by a layout rebuild between applies, so that place is the
                // new base rather than a stale offset relative to the old one.
                _base = current;
            }

            Vector3 target;
            if (_pinned)
            {
                var parent = _window.parent as RectTransform;
                if (parent == null)
                {
                    // With no parent, a pinned window is left where it is, unclamped.
                    return;
                }

                Rect rect = parent.rect;
                target = new Vector3(
                    rect.xMin + _pinnedAt.x * rect.width,
                    rect.yMin + _pinnedAt.y * rect.height,
                    _base.z);
            }
            else
            {
                target = _base + (Vector3)_offset;
            }

            target = KeepVisible(target);
            _window.localPosition = target;
            _lastApplied = target;
            _hasApplied = true;
        }

        /// <summary>
        /// Nudges `at` back into the canvas. Horizontally a window that fits is kept wholly
        /// inside, a wider one keeps at least `KeepOnScreen` pixels visible. Vertically the top
        /// edge stays inside the canvas and at least `KeepOnScreen` pixels above its bottom: the
        /// header is how a pinned window is grabbed again, so it must never scroll away.
        /// </summary>
        private Vector3 KeepVisible(Vector3 at)
        {
            var parent = _window.parent as RectTransform;
            if (parent == null)
            {
                return at;
            }

            Rect rect = parent.rect;
            Vector3 scale = _window.localScale;
            Rect size = _window.rect;
            float left = at.x + size.xMin * scale.x;
            float right = at.x + size.xMax * scale.x;
            // The kept strip scales with the window. The 0.01 floor stops a zero scale from making
            // it zero.
            float keep = KeepOnScreen * Mathf.Max(0.01f, scale.x);

            // A window that fits is kept wholly inside. A wider one is only kept from leaving by
            // more than the canvas width minus the kept strip.
            if (right - left <= rect.width)
            {
                if (left < rect.xMin)
                {
                    at.x += rect.xMin - left;
                }
                else if (right > rect.xMax)
                {
                    at.x -= right - rect.xMax;
                }
            }
            else
            {
                if (right < rect.xMin + keep)
                {
                    at.x += rect.xMin + keep - right;
                }

                if (left > rect.xMax - keep)
                {
                    at.x -= left - (rect.xMax - keep);
                }
            }

            // Only the top edge is checked, so the rest of the window may hang below the canvas.
            float high = at.y + size.yMax * scale.y;
            if (high > rect.yMax)
            {
                at.y -= high - rect.yMax;
            }

            // This runs after the top clamp. In a canvas shorter than the kept strip, this rule
            // decides the final position.
            if (high < rect.yMin + keep)
            {
                at.y += rect.yMin + keep - high;
            }

            return at;
        }

        private bool ToParent(PointerEventData data, out Vector2 point)
        {
            point = default(Vector2);
            var parent = _window != null ? _window.parent as RectTransform : null;
            if (parent == null)
            {
                return false;
            }

            return RectTransformUtility.ScreenPointToLocalPointInRectangle(
                parent,
                data.position,
                data.pressEventCamera,
                out point);
        }

        private void BeginMove(PointerEventData data)
        {
            if (data.button != PointerEventData.InputButton.Left || !ToParent(data, out _dragFrom))
            {
                return;
            }

            // Applying first rebases on any layout move, so the drag deltas act on the window's
            // current place.
            Apply();
            _dragging = true;
        }

        private void Move(PointerEventData data)
        {
            if (!_dragging || !ToParent(data, out Vector2 point))
            {
                return;
            }

            // Each event adds only the step since the previous one, because _dragFrom advances
            // with the pointer.
            Vector2 delta = point - _dragFrom;
            _dragFrom = point;

            if (_pinned)
            {
                // ToParent succeeded, so the parent is a RectTransform here.
                var parent = (RectTransform)_window.parent;
                Rect rect = parent.rect;
                if (rect.width > 1f)
                {
                    // Pixels become a fraction. Example: 96 pixels on a 1920-wide parent add 0.05.
                    _pinnedAt.x += delta.x / rect.width;
                }

                if (rect.height > 1f)
                {
                    _pinnedAt.y += delta.y / rect.height;
                }
            }
            else
            {
                // Only the applied position is clamped. The offset itself can keep growing past
                // the edge.
                _offset += delta;
            }

            Apply();
        }

        private void EndMove()
        {
            if (!_dragging)
            {
                return;
            }

            _dragging = false;
            if (_pinned)
            {
                // Saved where it finally landed, clamping included.
                _pinnedAt = CurrentFraction();
                Save();
            }
        }

        private static void DestroyNow(GameObject target)
        {
            // Destroy takes effect only at the end of the frame, so the object is deactivated
            // first to stop it drawing and catching raycasts now.
            target.SetActive(false);
            if (Application.isPlaying)
            {
                // In edit mode Destroy is not allowed, so DestroyImmediate is used there instead.
                UnityEngine.Object.Destroy(target);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(target);
            }
        }

        /// <summary>The grabbable band over the header; forwards the drag to its window.</summary>
        private sealed class Handle : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
        {
            /// <summary>
            /// Set by Setup. With no owner, the handle ignores drags.
            /// </summary>
            public IxdeZaUiMovableWindow Owner;

            public void OnBeginDrag(PointerEventData data)
            {
                if (Owner != null)
                {
                    Owner.BeginMove(data);
                }
            }

            public void OnDrag(PointerEventData data)
            {
                if (Owner != null)
                {
                    Owner.Move(data);
                }
            }

            public void OnEndDrag(PointerEventData data)
            {
                if (Owner != null)
                {
                    Owner.EndMove();
                }
            }
        }
    }
}
