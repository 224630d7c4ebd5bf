/*
 * A full-screen black veil with a centred caption, driven by unscaled time so it keeps running
 * while Time.timeScale is 0. Play builds the veil on first use, records the start time and raises
 * the object above its siblings. Step runs once at once and then every frame through Update. It
 * darkens over 0.9 s, holds black for 1.1 s and clears over 1 s. The callback fires once, on the
 * first step at or past full dark, and the object switches itself off when the 3 s are up.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace IxdeZa.UI
{
    /// <summary>The sleep fade: darken, show the line, hold it, then lift. A UI-owned veil
    /// stretched over the whole Canvas.</summary>
    [DisallowMultipleComponent]
    public sealed class IxdeZaScreenFade : MonoBehaviour
    {
        private const float FallSeconds = 0.9f;
        private const float HoldSeconds = 1.1f;
        private const float LiftSeconds = 1f;

        private Image _veil;
        private Text _caption;
        /// <summary>
        /// A negative value means idle; IsPlaying and Step both rely on it.
        /// </summary>
        private float _startedAt = -1f;
        private Action _atDark;
        private bool _darkDone;

        public bool IsPlaying => _startedAt >= 0f;

        /// <summary>0 = clear, 1 = black.</summary>
        public float Darkness => _veil != null ? _veil.color.a : 0f;

        /// <summary>
        /// Calling Play again restarts the timing, and a callback that has not yet fired is
        /// replaced.
        /// </summary>
        public void Play(string caption, Action atDark)
        {
            EnsureBuilt();
            _caption.text = caption ?? string.Empty;
            _atDark = atDark;
            _darkDone = false;
            _startedAt = Time.unscaledTime;
            gameObject.SetActive(true);
            // Being drawn last among its siblings lets the veil cover them.
            transform.SetAsLastSibling();
            Step();
        }

        private void EnsureBuilt()
        {
            if (_veil != null) return;
            var rect = (RectTransform)transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;

            // The fade covers the whole screen.
            _veil = gameObject.GetComponent<Image>();
            if (_veil == null) _veil = gameObject.AddComponent<Image>();
            _veil.color = new Color(0f, 0f, 0f, 0f);
            // The veil takes no pointer raycasts, so it does not catch clicks.
            _veil.raycastTarget = false;

            _caption = IxdeZaStationUi.Text(transform, "SleepCaption", 30, 0f, 0f, 10f, 10f);
            _caption.rectTransform.anchorMin = new Vector2(0f, 0.4f);
            _caption.rectTransform.anchorMax = new Vector2(1f, 0.6f);
            _caption.rectTransform.offsetMin = _caption.rectTransform.offsetMax = Vector2.zero;
            _caption.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            _caption.alignment = TextAnchor.MiddleCenter;
            _caption.color = new Color(0.86f, 0.95f, 1f, 0f);
        }

        private void Update() => Step();

        private void Step()
        {
            if (_startedAt < 0f) return;
            if (_veil == null) return;
            var elapsed = Time.unscaledTime - _startedAt;
            float alpha;
            if (elapsed < FallSeconds) alpha = elapsed / FallSeconds;
            else if (elapsed < FallSeconds + HoldSeconds) alpha = 1f;
            else alpha = 1f - Mathf.Clamp01((elapsed - FallSeconds - HoldSeconds) / LiftSeconds);
            if (!_darkDone && elapsed >= FallSeconds)
            {
                _darkDone = true;
                // The callback is cleared before it is invoked, so it cannot run twice.
                var atDark = _atDark;
                _atDark = null;
                atDark?.Invoke();
            }
            _veil.color = new Color(0f, 0f, 0f, alpha);
            var c = _caption.color;
            // The caption lags the veil: it shows above a veil alpha of about 0.21 and is fully
            // opaque from about 0.93. At a veil alpha of 0.5 it is 0.4.
            c.a = Mathf.Clamp01(alpha * 1.4f - 0.3f);
            _caption.color = c;
            // After 3 s in all, the veil is reset to clear and the object is switched off, so
            // Update stops calling Step.
            if (elapsed >= FallSeconds + HoldSeconds + LiftSeconds)
            {
                _startedAt = -1f;
                _veil.color = new Color(0f, 0f, 0f, 0f);
                gameObject.SetActive(false);
            }
        }
    }
}
