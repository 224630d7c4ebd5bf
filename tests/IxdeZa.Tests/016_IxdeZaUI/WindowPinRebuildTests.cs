/*
 * Checks that attaching the movable-window behaviour a second time with the same id keeps the
 * window's pin button where the first attach placed it.
 */
using System.Linq;
using IxdeZa.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace IxdeZa.Tests.UI
{
    [Collection("UnityEngine")]
    public sealed class WindowPinRebuildTests
    {
        /// <summary>
        /// `Single` throws if there are zero or several active buttons named "WindowPin". A repeat
        /// attach that added a second pin would therefore fail here as well.
        /// </summary>
        static Vector2 ShownPin(RectTransform window) => ((RectTransform)window.GetComponentsInChildren<Button>(false)
            .Single(b => b.name == "WindowPin").transform).anchoredPosition;

        [Fact]
        public void AttachingAgainOnARebuildKeepsThePinInPlace()
        {
            EngineLoop.Reset();
            var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
            var window = (RectTransform)new GameObject("Window", typeof(RectTransform)).transform;
            window.SetParent(canvas.transform, false);
            window.sizeDelta = new Vector2(400f, 300f);

            IxdeZaUiMovableWindow.Attach(window, "pin_rebuild", false);
            Vector2 first = ShownPin(window);
            // Same window and id as before, standing in for a rebuild of the window.
            IxdeZaUiMovableWindow.Attach(window, "pin_rebuild", false);

            Assert.Equal(first, ShownPin(window));
        }
    }
}
