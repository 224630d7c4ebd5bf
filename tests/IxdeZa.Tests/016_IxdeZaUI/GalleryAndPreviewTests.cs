/*
 * Covers the component gallery panel and the parsing of developer preview flags. The gallery test
 * opens the panel on a fresh canvas and checks its sample content: a message string, a progress
 * bar at 0.65 and a visible toast. It then shows that Escape closes layers from the innermost
 * outward. The theory feeds argument lists to TryResolveDeveloperPreview and checks the panel, the
 * capture path and whether preview mode turns on.
 */
using IxdeZa.UI;
using UnityEngine;
using Xunit;

namespace IxdeZa.Tests.UI
{
    [Collection("UnityEngine")]
    public sealed class GalleryAndPreviewTests
    {
        static IxdeZaUiComponentGalleryPanel Gallery()
        {
            EngineLoop.Reset();
            var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
            return IxdeZaUiComponentGalleryPanel.Create((RectTransform)canvas.transform);
        }

        [Fact]
        public void TheGalleryShowsItsSamplesAndEscapeClosesTheModalBeforeThePanel()
        {
            IxdeZaUiComponentGalleryPanel gallery = Gallery();
            int closed = 0, confirmed = 0;
            gallery.CloseRequested += () => closed++;

            gallery.Open();
            // An open gallery reports that it captures gameplay input.
            Assert.True(gallery.IsOpen && gallery.CapturesGameplayInput);
            Assert.Contains("Không đủ nguyên liệu để chế tạo", UiTestKit.Shown(gallery));
            Assert.Equal(0.65f, gallery.Progress.NormalizedValue);
            Assert.True(gallery.Toast.IsVisible);
            // The modal's confirm callback is registered here, but the test never confirms, so the
            // count must stay 0.
            gallery.OpenModal(() => confirmed++);
            Assert.True(gallery.Modal.IsOpen);

            // The first Escape closes only the modal and reports that it handled the key, while
            // the panel stays open.
            Assert.True(gallery.HandleEscape());
            Assert.False(gallery.Modal.IsOpen);
            Assert.True(gallery.IsOpen);
            // The second Escape closes the panel itself and raises CloseRequested once.
            Assert.True(gallery.HandleEscape());
            Assert.False(gallery.IsOpen);
            Assert.Equal(1, closed);
            Assert.Equal(0, confirmed);
            // With nothing left open, Escape reports that it was not handled.
            Assert.False(gallery.HandleEscape());
        }

        [Theory]
        [InlineData(new[] { "--ixdeza-ui-preview-mode", "--ixdeza-ui-preview=market" }, true, IxdeZaGameplayPanel.Market, "")]
        [InlineData(new[] { "--IXDEZA-UI-PREVIEW-MODE", "--ixdeza-ui-capture= shot.png ", "--ixdeza-ui-preview=none" }, true, IxdeZaGameplayPanel.None, "shot.png")]
        [InlineData(new[] { "--ixdeza-ui-preview=Market", "--ixdeza-ui-capture=shot.png" }, false, IxdeZaGameplayPanel.None, "")]
        [InlineData(new[] { "--ixdeza-ui-preview-mode", "--ixdeza-ui-preview=NoSuchPanel" }, false, IxdeZaGameplayPanel.None, "")]
        public void PreviewModeNeedsItsFlagAndAPanelOrACapturePath(string[] arguments, bool expected, IxdeZaGameplayPanel panel, string capture)
        {
            bool preview = IxdeZaGameplayHud.TryResolveDeveloperPreview(arguments, out IxdeZaGameplayPanel shown, out string path, out bool exit);

            Assert.Equal(expected, preview);
            Assert.Equal(panel, shown);
            Assert.Equal(capture, path);
            // No row in this set asks to exit.
            Assert.False(exit);
        }
    }
}
