/*
 * Checks that a holding station's side panel, bound three times as the station starts working,
 * progresses and finishes, ends with no stop control and a take-out caption showing one finished
 * product.
 */
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.UI;
using UnityEngine;
using Xunit;

namespace IxdeZa.Tests.UI
{
    [Collection("UnityEngine")]
    public sealed class StationSidePanelTests
    {
        [Fact]
        public void AHoldingStationRefreshedWhileWorkingThenDoneOffersItsProduct()
        {
            EngineLoop.Reset();
            // The panel is parented under a `Canvas` so its UI components have a canvas to live
            // in.
            var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
            var panel = new GameObject("Station", typeof(RectTransform)).AddComponent<IxdeZaStationSidePanel>();
            panel.transform.SetParent(canvas.transform, false);
            ContentKey forge = ContentKey.Parse("isekai:voxel/forge");
            var none = new List<IxdeZaCraftingRecipeView>();

            // A working forge hides its put-in buttons; the next refresh reads their captions while hidden.
            panel.BindHolding(forge, "Lò rèn", none, new IxdeZaHoldingStationUiSnapshot(true, 0f, 1, 10, "4 × Quặng vàng", 0), "", null, null, true);
            // Second refresh halfway through the job, while still working.
            panel.BindHolding(forge, "Lò rèn", none, new IxdeZaHoldingStationUiSnapshot(true, 0.5f, 1, 5, "4 × Quặng vàng", 0), "", null, null, true);
            // Final refresh reports the station as not working, with one finished product ready.
            panel.BindHolding(forge, "Lò rèn", none, new IxdeZaHoldingStationUiSnapshot(false, 0f, 0, 0, "1 × Vàng", 1), "", null, null, true);

            // The stop control disappears once work is done. The take-out button's caption carries
            // the product count, 1.
            Assert.False(panel.ShowsStop);
            Assert.Contains("Lấy đồ ra (1)", UiTestKit.Shown(panel));
        }
    }
}
