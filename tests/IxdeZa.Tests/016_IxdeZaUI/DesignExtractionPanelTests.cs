/*
 * Exercises the design extraction panel's export gate: a named selection is exported through the
 * callback only when the chosen pivot lies inside the selection, and no UI faults may be raised
 * along the way.
 */
using System.Collections.Generic;
using System.Linq;
using IxdeZa.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace IxdeZa.Tests.UI
{
    [Collection("UnityEngine")]
    public sealed class DesignExtractionPanelTests
    {
        [Fact]
        public void ANamedSelectionWithThePivotInsideIsExportedAndAPivotOutsideIsNot()
        {
            EngineLoop.Reset();
            UiTestKit.WatchFaults();
            var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
            var exports = new List<(string Name, string Category, Vector3Int Pivot)>();
            // Every export the panel makes is recorded, so the assertions see exactly how many
            // submits got through.
            IxdeZaDesignExtractionPanel panel = IxdeZaDesignExtractionPanel.Create(canvas.transform,
                (name, category, pivot) => exports.Add((name, category, pivot)), null, null);

            panel.Show();
            panel.Present(new Vector3Int(0, 0, 0), new Vector3Int(3, 2, 4), null, false);
            panel.GetComponentsInChildren<InputField>().Single(f => f.gameObject.name == "DesignName").text = "River house";
            // An x of 9 lies past the selection's far corner x of 3, so this submit exports
            // nothing.
            panel.SetPivot(new Vector3Int(9, 0, 0));
            panel.Submit();
            Assert.Empty(exports);

            panel.SetPivot(new Vector3Int(1, 0, 2));
            panel.Submit();
            var export = Assert.Single(exports);
            Assert.Equal("River house", export.Name);
            Assert.Equal(new Vector3Int(1, 0, 2), export.Pivot);
            UiTestKit.AssertNoFaults();
        }
    }
}
